/*
 * Generates fake NVR alerts for development, on a background thread, and hands them to a
 * caller-supplied callback. After a 5 s start delay, each 60 s tick builds one alert for each of
 * the first two channels, or fewer if fewer exist. The alert type rotates by tick count. The
 * channel list and the enabled flag are read through delegates on every tick, so they always
 * reflect the caller's current state. Stop only raises a flag that the waits poll in 500 ms steps.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Crestron.SimplSharp;

namespace NVR_RALDERIA_EventManager
{
    /// <summary>
    /// 开发调试用报警模拟器
    /// AlertsEnabled 为 true 时，每隔60s为前两个通道注入一条测试报警事件
    /// </summary>
    internal class DEV_AlertSimulator : IDisposable
    {
        // 按顺序循环发送的报警类型（覆盖 RALDERIA 协议枚举值）
        private static readonly NVRAlertType[] AlertTypes = new[]
        {
            NVRAlertType.MotionDetection,     // MotionAlarm
            NVRAlertType.HumanDetection,      // HumanAlarm
            NVRAlertType.VehicleDetection,    // VehicleAlarm
            NVRAlertType.AreaIntrusion,       // IntrusionAlarm
            NVRAlertType.TripwireDetection,   // TripwireAlarm
        };

        private readonly Action<NVRAlertEvent> _processAlert;
        private readonly Func<IReadOnlyList<NVRChannelInfo>> _getChannels;
        /// <summary>
        /// May be null, in which case alerts are always fired.
        /// </summary>
        private readonly Func<bool> _getAlertsEnabled;
        private Thread _thread;
        /// <summary>
        /// Volatile so the worker thread sees a Stop call made from another thread without locking.
        /// </summary>
        private volatile bool _stop;
        private const int FirstDelayMs = 5000;
        private const int IntervalMs = 60000;

        public DEV_AlertSimulator(
            Action<NVRAlertEvent> processAlert,
            Func<IReadOnlyList<NVRChannelInfo>> getChannels,
            Func<bool> getAlertsEnabled = null)
        {
            _processAlert = processAlert;
            _getChannels = getChannels;
            _getAlertsEnabled = getAlertsEnabled;
        }

        public void Start()
        {
            // A live thread, even one asked to stop, is kept running. A finished thread is simply
            // replaced.
            _stop = false;
            if (_thread != null && _thread.IsAlive)
            {
                CrestronConsole.PrintLine("[DEV] AlertSimulator: already running, skip start");
                return;
            }
            // Background, so the thread does not keep the process alive on shutdown.
            _thread = new Thread(Run) { IsBackground = true, Name = "DEV_AlertSimulator" };
            _thread.Start();
            // Integer division turns the constants into whole seconds: 5000 gives 5 and 60000
            // gives 60.
            CrestronConsole.PrintLine($"[DEV] AlertSimulator started. First alert in {FirstDelayMs / 1000}s, then every {IntervalMs / 1000}s.");
        }

        public void Stop()
        {
            _stop = true;
            CrestronConsole.PrintLine("[DEV] AlertSimulator stop requested");
        }

        private void Run()
        {
            try
            {
                CrestronConsole.PrintLine("[DEV] AlertSimulator thread running");

                // 等待第一个间隔
                int elapsed = 0;
                // Sleeping in 500 ms slices lets Stop take effect within about half a second
                // instead of after the full delay; 5000 ms is ten slices.
                while (!_stop && elapsed < FirstDelayMs)
                {
                    Thread.Sleep(500);
                    elapsed += 500;
                }

                int tick = 0;
                while (!_stop)
                {
                    // FireAlerts catches its own exceptions, so a throwing callback ends only that
                    // tick, not the loop. The tick still advances after a skipped or failed tick,
                    // so the type rotation moves on anyway.
                    FireAlerts(tick);
                    tick++;

                    // 可中断等待下一轮
                    elapsed = 0;
                    // 60000 ms is 120 slices of 500 ms, checked against the stop flag after each
                    // one.
                    while (!_stop && elapsed < IntervalMs)
                    {
                        Thread.Sleep(500);
                        elapsed += 500;
                    }
                }
            }
            catch (Exception e)
            {
                CrestronConsole.PrintLine($"[DEV] AlertSimulator thread exception: {e.Message}");
                ErrorLog.Error($"[DEV] AlertSimulator thread exception: {e.Message}");
            }
            CrestronConsole.PrintLine("[DEV] AlertSimulator thread exited");
        }

        private void FireAlerts(int tick)
        {
            try
            {
                // alertsEnabled=0 模式显式检查：确保模拟报警不下发
                if (_getAlertsEnabled != null && !_getAlertsEnabled())
                {
                    CrestronConsole.PrintLine($"[DEV] AlertSimulator: AlertsEnabled=false, skip tick={tick}");
                    return;
                }

                // 从通道列表取前 N 个通道（N = min(2, 实际通道数)）
                var channels = _getChannels();
                // With 5 channels this is 2, with 1 channel it is 1, and with an empty list the
                // tick is skipped.
                int maxCh = Math.Min(2, channels.Count);
                if (maxCh == 0)
                {
                    CrestronConsole.PrintLine($"[DEV] AlertSimulator: no channels available, skip");
                    return;
                }

                // Cycles through the five types, for example tick 7 gives 7 % 5 = 2,
                // VehicleDetection.
                var alertType = AlertTypes[tick % AlertTypes.Length];
                CrestronConsole.PrintLine($"[DEV] AlertSimulator: tick={tick}, type={alertType}, channels={maxCh}");

                for (int i = 0; i < maxCh; i++)
                {
                    var ch = channels[i];
                    // EventId comes from the constructor's new GUID; Timestamp is set again here,
                    // and Severity is fixed at 2.
                    var evt = new NVRAlertEvent
                    {
                        ChannelId = ch.ChannelId,
                        ChannelName = ch.ChannelName,
                        AlertType = alertType,
                        AlertTypeRaw = alertType.ToString(),
                        Timestamp = DateTime.Now,
                        Message = $"[模拟] {alertType} - {ch.ChannelName}",
                        Severity = 2,
                        IsAcknowledged = false,
                    };
                    CrestronConsole.PrintLine($"[DEV] AlertSimulator: firing {alertType} on channelId={ch.ChannelId} name={ch.ChannelName}");
                    // Runs synchronously on the simulator thread, so a slow callback delays the
                    // next wait.
                    _processAlert(evt);
                }
            }
            catch (Exception e)
            {
                CrestronConsole.PrintLine($"[DEV] AlertSimulator.FireAlerts exception: {e.Message}");
                ErrorLog.Error($"[DEV] AlertSimulator.FireAlerts exception: {e.Message}");
            }
        }

        /// <summary>
        /// Only requests the stop; it does not wait for the thread to exit.
        /// </summary>
        public void Dispose() => Stop();
    }
}
