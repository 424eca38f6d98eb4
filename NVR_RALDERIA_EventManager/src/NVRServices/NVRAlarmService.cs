/*
 * Manages a set of NVR devices, each an NVRDeviceService stored under the IP string it was added
 * with, and every read or write of that set is guarded by one lock. AddDevice builds a device,
 * assigns it a local port, and relays its alarm, status, log, disconnect and subscription-failure
 * events through this object's events. Nearly every other public method looks up the device with
 * GetDevice and passes the call through to it. A missing device gives false, null or -1.
 * ValidateDevice is separate from the device set: it sends one Digest-authenticated login request.
 * Dispose unsubscribes and disposes every device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Crestron.SimplSharp;
using NVR_RALDERIA_EventManager.NVRModels;
using NVR_RALDERIA_EventManager.NVRServices;

namespace NVR_RALDERIA_EventManager.NVRServices
{
    /// <summary>
    /// NVR 警报服务主类
    /// 支持多设备管理，需要外部管理生命周期
    /// </summary>
    public class NVRAlarmService : IDisposable
    {
        #region 多设备管理字段

        private readonly Dictionary<string, NVRDeviceService> _devices = new Dictionary<string, NVRDeviceService>();
        /// <summary>
        /// Only ValidateDevice uses this helper; the device services do not receive it.
        /// </summary>
        private readonly DigestAuthHelper _authHelper = new DigestAuthHelper();
        /// <summary>
        /// Lets Dispose(bool) run its cleanup once, however many times Dispose is called.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// Every member that touches _devices locks on this object, so adds, removes and lookups
        /// from different threads never overlap.
        /// </summary>
        private readonly object _deviceLock = new object();

        #endregion

        #region 多设备属性

        /// <summary>
        /// 设备数量
        /// </summary>
        public int DeviceCount
        {
            get
            {
                lock (_deviceLock)
                {
                    return _devices.Count;
                }
            }
        }

        /// <summary>
        /// 所有设备IP列表
        /// </summary>
        public IEnumerable<string> DeviceIPs
        {
            get
            {
                lock (_deviceLock)
                {
                    // ToList copies the keys while the lock is held, so callers can enumerate the
                    // result after the lock is released without it changing under them.
                    return _devices.Keys.ToList();
                }
            }
        }

        /// <summary>
        /// 获取所有设备列表
        /// </summary>
        public IEnumerable<NVRDeviceService> AllDevices
        {
            get
            {
                lock (_deviceLock)
                {
                    // The list is a snapshot, but the device objects in it are live instances. A
                    // device removed afterwards may still be in the list after it has been
                    // disposed.
                    return _devices.Values.ToList();
                }
            }
        }

        #endregion

        #region 多设备事件

        /// <summary>警报接收事件</summary>
        public event EventHandler<NVRAlarmReceivedEventArgs> AlarmReceived;

        /// <summary>设备状态变化事件</summary>
        public event EventHandler<NVRDeviceStatusEventArgs> StatusChanged;

        /// <summary>日志消息事件</summary>
        public event EventHandler<NVRLogMessageEventArgs> LogMessage;

        /// <summary>设备添加事件</summary>
        public event EventHandler<NVRDeviceEventArgs> DeviceAdded;

        /// <summary>设备移除事件</summary>
        public event EventHandler<NVRDeviceEventArgs> DeviceRemoved;

        /// <summary>设备断连事件</summary>
        public event EventHandler<NVRDeviceEventArgs> NVRDisconnected;

        /// <summary>订阅失败事件</summary>
        public event EventHandler<NVRSubscriptionFailedEventArgs> SubscriptionFailed;

        #endregion

        #region 多设备构造函数
        /// <summary>
        /// No setup is needed; devices are added later through AddDevice.
        /// </summary>
        public NVRAlarmService()
        {
        }

        #endregion

        #region 多设备管理方法

        /// <summary>
        /// 添加NVR设备
        /// </summary>
        /// <param name="ip">设备IP</param>
        /// <param name="password">设备密码</param>
        /// <param name="name">设备名称（可选）</param>
        /// <param name="port">监听端口（可选）</param>
        /// <param name="localIP">本地IP（可选）</param>
        /// <param name="username">登录用户名（可选）</param>
        /// <returns>NVRDeviceService实例</returns>
        public NVRDeviceService AddDevice(
            string ip,
            string password,
            string name = null,
            uint? port = null,
            string localIP = null,
            string username = "admin")
        {
            // Blank input gives null, not an exception, so callers must check the result before
            // using it.
            if (string.IsNullOrWhiteSpace(ip) || string.IsNullOrWhiteSpace(password))
                return null;

            lock (_deviceLock)
            {
                // A repeated IP returns the existing instance unchanged. The new password, name,
                // port and username are ignored.
                if (_devices.ContainsKey(ip))
                {
                    OnLogMessage($"设备 {ip} 已存在", LogType.Warning);
                    return _devices[ip];
                }

                // 计算端口：默认从8990起，取第一个未被现有设备占用的端口
                uint devicePort = port ?? 8990;
                // The probe only runs when no port was given; an explicit port is used as-is even
                // if another device already has it. Example: devices on 8990 and 8991 exist, so
                // devicePort goes 8990 → 8991 → 8992 and the new device gets 8992. A port freed by
                // RemoveDevice is reused.
                while (port == null && _devices.Values.Any(d => d.LocalPort == devicePort))
                    devicePort++;

                // 创建新的NVRDeviceService实例
                var deviceService = new NVRDeviceService(ip, password, devicePort, localIP, username);

                // 设置设备名称
                deviceService.Name = name ?? $"NVR-{ip}";

                // 订阅事件并转发
                deviceService.AlarmReceived += (s, e) => AlarmReceived?.Invoke(s, e);
                // Each forward keeps the device service as the sender, so handlers can tell which
                // NVR raised the event. The service's own handler is read each time an event
                // fires, so subscribers added after AddDevice still receive events from existing
                // devices.
                deviceService.StatusChanged += (s, e) => StatusChanged?.Invoke(s, e);
                deviceService.LogMessage += (s, e) => LogMessage?.Invoke(s, e);
                deviceService.NVRDisconnected += (s, e) => NVRDisconnected?.Invoke(s, e);
                deviceService.SubscriptionFailed += (s, e) => SubscriptionFailed?.Invoke(s, e);

                // The device is stored only after its events are wired, so anything found through
                // GetDevice already relays its events.
                _devices[ip] = deviceService;

                OnLogMessage($"设备 {ip} 添加成功", LogType.Success);
                // DeviceAdded is raised while the lock is held. A handler on this thread may call
                // back into this service, because the lock is re-entrant. Other threads that need
                // the lock wait until every handler returns.
                DeviceAdded?.Invoke(this, new NVRDeviceEventArgs(ip, deviceService.Name));

                return deviceService;
            }
        }

        /// <summary>
        /// 移除NVR设备
        /// </summary>
        /// <param name="ip">设备IP</param>
        /// <returns>是否移除成功</returns>
        public bool RemoveDevice(string ip)
        {
            // Unsubscribe and Dispose run inside the lock. If either throws, the exception reaches
            // the caller and the entry stays in the dictionary. ClearAllDevices instead ignores
            // such errors.
            lock (_deviceLock)
            {
                if (!_devices.ContainsKey(ip))
                    return false;

                var deviceService = _devices[ip];

                // 取消报警订阅
                deviceService.Unsubscribe();

                // 释放资源
                deviceService.Dispose();

                _devices.Remove(ip);

                OnLogMessage($"设备 {ip} 已移除", LogType.Info);
                // Name is read from the instance that Dispose has just been called on, and the
                // event is raised while the lock is still held.
                DeviceRemoved?.Invoke(this, new NVRDeviceEventArgs(ip, deviceService.Name));

                return true;
            }
        }

        /// <summary>
        /// 获取NVRDeviceService实例
        /// </summary>
        public NVRDeviceService GetDevice(string ip)
        {
            lock (_deviceLock)
            {
                // An unknown IP gives null. A null ip makes the Dictionary lookup throw
                // ArgumentNullException. Every pass-through method below relies on this lookup.
                return _devices.ContainsKey(ip) ? _devices[ip] : null;
            }
        }

        /// <summary>
        /// 检查设备是否存在
        /// </summary>
        public bool ContainsDevice(string ip)
        {
            lock (_deviceLock)
            {
                return _devices.ContainsKey(ip);
            }
        }

        /// <summary>
        /// 清空所有设备
        /// </summary>
        public void ClearAllDevices()
        {
            lock (_deviceLock)
            {
                // Errors are caught per device, so one failing device does not stop the others
                // from being cleaned up. No DeviceRemoved events are raised for devices removed
                // this way.
                foreach (var device in _devices.Values)
                {
                    try
                    {
                        device.Unsubscribe();
                        device.Dispose();
                    }
                    catch { }
                }
                _devices.Clear();
            }
        }
    
        #endregion

        #region 订阅管理方法

        /// <summary>
        /// 启动指定设备的报警订阅
        /// </summary>
        /// <param name="ip">设备IP</param>
        /// <returns>是否成功</returns>
        public bool SubscribeDevice(string ip)
        {
            // GetDevice holds the lock only for the lookup. Subscribe then runs outside the lock,
            // so a concurrent RemoveDevice could dispose the device during the call.
            var device = GetDevice(ip);
            if (device == null)
            {
                OnLogMessage($"设备 {ip} 不存在，无法订阅", LogType.Warning);
                return false;
            }

            return device.Subscribe();
        }

        /// <summary>
        /// 取消指定设备的报警订阅
        /// </summary>
        /// <param name="ip">设备IP</param>
        /// <returns>错误码，0为成功</returns>
        public int UnsubscribeDevice(string ip)
        {
            var device = GetDevice(ip);
            if (device == null)
            {
                OnLogMessage($"设备 {ip} 不存在，无法取消订阅", LogType.Warning);
                return -1;
            }

            // The device's bool result becomes 0 for success and -1 for failure. A missing device
            // also returns -1, so callers cannot tell the two cases apart from the return value.
            return device.Unsubscribe() ? 0 : -1;
        }

        /// <summary>
        /// 启动所有设备的报警订阅
        /// </summary>
        /// <returns>成功订阅的设备数量</returns>
        public int SubscribeAllDevices()
        {
            int successCount = 0;
            // The lock is held for the whole loop, so AddDevice, RemoveDevice and lookups on other
            // threads wait until every device's Subscribe has returned. A device whose Subscribe
            // fails is skipped and not counted.
            lock (_deviceLock)
            {
                foreach (var device in _devices.Values)
                {
                    if (device.Subscribe())
                    {
                        successCount++;
                    }
                }
            }
            return successCount;
        }

        /// <summary>
        /// 取消所有设备的报警订阅
        /// </summary>
        /// <returns>成功取消订阅的设备数量</returns>
        public int UnsubscribeAllDevices()
        {
            int successCount = 0;
            lock (_deviceLock)
            {
                foreach (var device in _devices.Values)
                {
                    if (device.Unsubscribe())
                    {
                        successCount++;
                    }
                }
            }
            return successCount;
        }

        /// <summary>
        /// 检查指定设备是否已订阅
        /// </summary>
        /// <param name="ip">设备IP</param>
        /// <returns>是否已订阅</returns>
        public bool IsDeviceSubscribed(string ip)
        {
            var device = GetDevice(ip);
            // Unknown devices report false, the same as a known device that is not subscribed.
            return device?.IsSubscribed ?? false;
        }

        #endregion

        #region 通道管理和查询方法

        /// <summary>
        /// 查询指定设备的通道列表
        /// </summary>
        /// <param name="ip">设备IP</param>
        /// <returns>通道详细信息列表</returns>
        public List<NVRChannelDetailInfo> QueryChannels(string ip)
        {
            var device = GetDevice(ip);
            if (device == null)
            {
                OnLogMessage($"设备 {ip} 不存在，无法查询通道", LogType.Warning);
                // Null means the device is missing. Any other result is whatever the device's own
                // QueryChannels returns.
                return null;
            }

            return device.QueryChannels();
        }

        #endregion

        #region PTZ控制方法

        /// <summary>
        /// PTZ命令枚举
        /// </summary>
        public enum PTZCommand
        {
            /// <summary>
            /// These values reach the device unchanged, through the uint cast in PTZControl.
            /// </summary>
            Stop = 0x0401,
            Up = 0x0404,
            Down = 0x0402,
            Left = 0x0504,
            Right = 0x0502,
            LeftUp = 0x0702,
            RightUp = 0x0802,
            LeftDown = 0x0704,
            RightDown = 0x0804,
            ZoomIn = 0x0302,
            ZoomOut = 0x0304,
            ZoomInStop = 0x0301,
            ZoomOutStop = 0x0303,
            MoveStop = 0x0501
        }

        /// <summary>
        /// PTZ云台控制
        /// </summary>
        /// <param name="ip">设备IP</param>
        /// <param name="channelId">通道ID</param>
        /// <param name="command">PTZ命令</param>
        /// <param name="speed">速度 1-9</param>
        /// <returns>是否成功</returns>
        public bool PTZControl(string ip, int channelId, PTZCommand command, int speed = 5)
        {
            var device = GetDevice(ip);
            if (device == null)
            {
                OnLogMessage($"设备 {ip} 不存在，无法执行PTZ控制", LogType.Warning);
                return false;
            }

            // The same speed goes into both speed arguments, followed by 0. The 1-9 range from the
            // summary is not checked here. A negative speed wraps when cast to uint: -1 becomes
            // 4294967295.
            return device.PTZControl(channelId, (uint)command, (uint)speed, (uint)speed, 0);
        }

        /// <summary>
        /// PTZ停止
        /// </summary>
        /// <param name="ip">设备IP</param>
        /// <param name="channelId">通道ID</param>
        /// <returns>是否成功</returns>
        public bool PTZStop(string ip, int channelId)
        {
            // Stop still passes the default speed of 5.
            return PTZControl(ip, channelId, PTZCommand.Stop);
        }

        #endregion

        #region HDMI输出方法

        /// <summary>
        /// 设置HDMI输出
        /// </summary>
        /// <param name="ip">设备IP</param>
        /// <param name="windowId">HDMI窗口ID</param>
        /// <param name="channelId">视频通道ID</param>
        /// <param name="streamType">流类型</param>
        /// <returns>是否成功</returns>
        public bool SetHdmiOutput(string ip, int windowId, int channelId, int streamType = 0)
        {
            var device = GetDevice(ip);
            if (device == null)
            {
                OnLogMessage($"设备 {ip} 不存在，无法设置HDMI输出", LogType.Warning);
                return false;
            }

            return device.SetHdmiOutput(windowId, channelId, streamType);
        }

        /// <summary>
        /// 切换HDMI输出通道
        /// </summary>
        /// <param name="ip">设备IP</param>
        /// <param name="channelId">通道ID</param>
        /// <returns>是否成功</returns>
        public bool OutputChannelToHdmi(string ip, int channelId)
        {
            var device = GetDevice(ip);
            if (device == null)
            {
                // Unlike the other pass-through methods, a missing device here returns false
                // without writing a log message.
                return false;
            }

            return device.OutputChannelToHdmi(channelId);
        }

        #endregion

        #region 灯光控制方法

        /// <summary>
        /// 设置灯光控制
        /// </summary>
        public bool SetLightControl(string ip, int channelId, uint lightType, uint lightMode)
        {
            var device = GetDevice(ip);
            if (device == null)
            {
                OnLogMessage($"设备 {ip} 不存在，无法设置灯光控制", LogType.Warning);
                return false;
            }

            return device.SetLightControl(channelId, lightType, lightMode);
        }

        /// <summary>
        /// 白光灯控制 - 开
        /// </summary>
        public bool WhiteLightOn(string ip, int channelId)
        {
            // In these four helpers, lightType 1 selects the white light and 0 the infrared light,
            // and lightMode 1 is on and 0 is off.
            return SetLightControl(ip, channelId, 1, 1);
        }

        /// <summary>
        /// 白光灯控制 - 关
        /// </summary>
        public bool WhiteLightOff(string ip, int channelId)
        {
            return SetLightControl(ip, channelId, 1, 0);
        }

        /// <summary>
        /// 红外灯控制 - 开
        /// </summary>
        public bool InfraredLightOn(string ip, int channelId)
        {
            return SetLightControl(ip, channelId, 0, 1);
        }

        /// <summary>
        /// 红外灯控制 - 关
        /// </summary>
        public bool InfraredLightOff(string ip, int channelId)
        {
            return SetLightControl(ip, channelId, 0, 0);
        }

        #endregion

        #region HMI控制方法

        /// <summary>
        /// HMI控制 - 设备本地Web按键
        /// </summary>
        /// <param name="ip">设备IP</param>
        /// <param name="button">键：1-上，2-下，3-左，4-右，5-确定，6-返回</param>
        /// <param name="status">键状态：1-按下，2-松开</param>
        /// <returns>是否成功</returns>
        public bool HMICtrl(string ip, uint button, uint status)
        {
            var device = GetDevice(ip);
            if (device == null)
            {
                OnLogMessage($"设备 {ip} 不存在，无法执行HMI控制", LogType.Warning);
                return false;
            }

            // Button and status values are passed through without checking them against the ranges
            // in the summary.
            return device.HMICtrl(button, status);
        }

        #endregion

        #region 预置位管理方法

        /// <summary>
        /// 查询预置位列表
        /// </summary>
        public NVRPresetListData QueryPresets(string ip, int channelId)
        {
            var device = GetDevice(ip);
            if (device == null)
            {
                OnLogMessage($"设备 {ip} 不存在，无法查询预置位", LogType.Warning);
                return null;
            }

            // Null means either a missing device or whatever null the device's own query returns.
            return device.QueryPresets(channelId);
        }

        /// <summary>
        /// 云台转到预置点
        /// </summary>
        public bool GotoPreset(string ip, int channelId, long presetId)
        {
            var device = GetDevice(ip);
            if (device == null)
            {
                OnLogMessage($"设备 {ip} 不存在，无法转到预置位", LogType.Warning);
                return false;
            }

            return device.GotoPreset(channelId, presetId);
        }

        #endregion

        #region 聚焦功能方法

        /// <summary>
        /// 获取聚焦模式
        /// </summary>
        public bool CheckFocusMode(string ip, int channelId)
        {
            var device = GetDevice(ip);
            if (device == null)
            {
                // No log is written here. False covers both a missing device and a false result
                // from the device.
                return false;
            }

            return device.CheckFocusMode(channelId);
        }

        /// <summary>
        /// 设置聚焦信息
        /// </summary>
        public bool SetFocusInfo(string ip, int channelId, uint mode, uint scene)
        {
            var device = GetDevice(ip);
            if (device == null)
            {
                return false;
            }

            return device.SetFocusInfo(channelId, mode, scene);
        }

        #endregion

        #region 设备验证方法

        /// <summary>
        /// 验证设备连接（使用 Digest 认证）
        /// </summary>
        public bool ValidateDevice(string ip, string password, out string errorMessage, string username = "admin")
        {
            errorMessage = null;
            try
            {
                // The request goes over plain HTTP to the device's default port, not to the port
                // assigned in AddDevice.
                var validateUrl = $"http://{ip}/LAPI/V1.0/System/Security/Login";
                
                // 打印请求信息
                CrestronConsole.PrintLine($"[ValidateDevice] Starting validation for {ip}, username={username}");
                CrestronConsole.PrintLine($"[ValidateDevice] Request URL: {validateUrl}");
                
                // The body is the two-character JSON object "{}", even though the log line below
                // calls it empty.
                byte[] validateData = Encoding.UTF8.GetBytes("{}");
                CrestronConsole.PrintLine($"[ValidateDevice] Calling DigestRequest with empty body...");
                
                byte[] response = _authHelper.DigestRequest("PUT", validateUrl, validateData, password, username, 30000);
                // Encoding.GetString throws on a null array, so a null response ends in the catch
                // block below.
                string responseStr = Encoding.UTF8.GetString(response);
                
                CrestronConsole.PrintLine($"[ValidateDevice] Response: {responseStr}");

                var result = _authHelper.Deserialize<NVRLAPIResponse>(responseStr);
                // Login counts as successful only when ResponseCode is 0 and ResponseString is
                // exactly "Succeed" (case-sensitive). Any other combination gives false.
                if (result != null && result.Response?.ResponseCode == 0 && result.Response.ResponseString == "Succeed")
                {
                    CrestronConsole.PrintLine($"[ValidateDevice] Login successful for {ip}");
                    return true;
                }
                
                // When the body cannot be deserialized, both fields show up empty in this message,
                // because of the null-conditional chain.
                errorMessage = $"Login failed: ResponseCode={result?.Response?.ResponseCode}, ResponseString={result?.Response?.ResponseString}";
                CrestronConsole.PrintLine($"[ValidateDevice] {errorMessage}");
                return false;
            }
            catch (Exception e)
            {
                // Every exception, from the request or from parsing, becomes a false result with
                // its message in errorMessage. Nothing is thrown to the caller.
                errorMessage = e.Message;
                CrestronConsole.PrintLine($"[ValidateDevice] Exception: {e.GetType().Name} - {e.Message}");
                if (e.InnerException != null)
                {
                    CrestronConsole.PrintLine($"[ValidateDevice] InnerException: {e.InnerException.Message}");
                }
                return false;
            }
        }

        #endregion

        #region 密码加解密方法

        /// <summary>
        /// 加密密码（用于 initInfo 接口）
        /// </summary>
        public static string EncryptPassword(string password)
        {
            // These static wrappers use no instance state, so they can be called before any device
            // exists.
            return DigestAuthHelper.PasswordEncryption(password);
        }

        /// <summary>
        /// 解密密码
        /// </summary>
        public static string DecryptPassword(string encryptedPassword)
        {
            return DigestAuthHelper.PasswordDecryption(encryptedPassword);
        }

        #endregion

        #region 事件触发方法

        /// <summary>
        /// Errors and warnings are also printed to the console. Every level, Info and Success
        /// included, raises LogMessage with this service as the sender. Device log messages
        /// forwarded from AddDevice keep the device as the sender.
        /// </summary>
        private void OnLogMessage(string message, LogType logType)
        {
            // 同时输出到控制台便于调试
            if (logType == LogType.Error || logType == LogType.Warning)
            {
                Crestron.SimplSharp.CrestronConsole.PrintLine($"[NVRAlarmService.OnLogMessage]{message}");
            }

            LogMessage?.Invoke(this, new NVRLogMessageEventArgs(message, logType, null, null));
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            // Finalization is suppressed because the devices have already been cleared, so the
            // finalizer has nothing left to do.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // A second Dispose call does nothing, because of the flag.
            if (!_disposed)
            {
                if (disposing)
                {
                    // Devices are cleared only on the explicit Dispose path. From the finalizer,
                    // they are managed objects that may already have been finalized.
                    ClearAllDevices();
                }

                _disposed = true;
            }
        }

        ~NVRAlarmService()
        {
            // Passing false only sets the disposed flag, so the device services are left alone
            // here.
            Dispose(false);
        }

        #endregion
    }
}
