/*
 * Manages one NVR over its HTTP LAPI: digest-authenticated requests, an alarm-event subscription,
 * and channel controls for PTZ, HDMI output, lighting, presets and focus. Subscribe posts this
 * host's address to the device and, on success, starts a local HttpListener that receives alarm
 * pushes and a one-shot keep-alive timer that refreshes the subscription. If a refresh fails, the
 * subscription is torn down and a resubscribe timer retries. A single failure counter is shared by
 * the refresh, the resubscribe and the exception paths; after three failures in a row the device
 * is reported as disconnected. Results reach callers through events that can be raised on timer,
 * listener and thread-pool threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using NVR_RALDERIA_EventManager.NVRModels;
using Newtonsoft.Json;
using Crestron.SimplSharp;

namespace NVR_RALDERIA_EventManager.NVRServices
{
    /// <summary>
    /// NVR设备服务类，处理单个NVR设备的所有操作
    /// </summary>
    public class NVRDeviceService : IDisposable
    {
        /// <summary>
        /// Used for every outbound request and for JSON (de)serialization; it receives the
        /// credential and username on each call rather than holding them.
        /// </summary>
        private DigestAuthHelper _authHelper;
        /// <summary>
        /// Created in StartAlarmListener, started on _listenerThread, and closed and set to null in
        /// StopAlarmListener.
        /// </summary>
        private HttpListener _alarmListener;
        private Thread _listenerThread;
        /// <summary>
        /// One-shot keep-alive timer: each successful refresh re-arms it, so refreshes repeat every
        /// KEEPALIVE_INTERVAL_SECONDS while things succeed.
        /// </summary>
        private Timer _refreshTimer;
        /// <summary>
        /// One-shot timer that retries Subscribe after a cleanup; it re-arms itself on failure
        /// until the failure limit is reached.
        /// </summary>
        private Timer _resubscribeTimer;
        private bool _disposed = false;

        /// <summary>
        /// Shared across RefreshSubscription, ResubscribeCallback and HandleKeepAliveFailure, and
        /// reset to 0 only when a subscribe or refresh succeeds. For example: a refresh fails (1),
        /// the resubscribe fails (2) and the next resubscribe fails (3), which raises
        /// NVRDisconnected.
        /// </summary>
        private int _keepAliveFailureCount = 0;
        private const int MAX_KEEPALIVE_FAILURE_COUNT = 3;
        /// <summary>
        /// Serves as both the keep-alive period and the resubscribe delay; it is multiplied by
        /// 1000, so timers fire after 60000 ms.
        /// </summary>
        private const uint KEEPALIVE_INTERVAL_SECONDS = 60;
        
        /// <summary>
        /// HandleRequest raises AlarmReceived only for a POST to this path (compared
        /// case-insensitively); other requests are answered and dropped.
        /// </summary>
        private const string ALARM_NOTIFICATION_PATH = "/LAPI/V1.0/System/Event/Notification/Alarm";
        
        public string IP { get; private set; }
        public string Credential { get; private set; }
        public string Username { get; private set; }
        public string Name { get; set; }
        public string LocalIPAddress { get; private set; }
        public uint LocalPort { get; private set; }
        /// <summary>
        /// Set from the device's subscription response and reset to 0 by CleanupSubscription;
        /// RefreshSubscription and Unsubscribe refuse to act while it is 0.
        /// </summary>
        public uint SubscriptionId { get; private set; }
        public string SubscriptionReference { get; private set; }
        public bool IsSubscribed { get; private set; }
        public bool IsListening { get; private set; }
        /// <summary>
        /// Filled from the device reply on Subscribe; RefreshSubscription overwrites it with the
        /// local clock before sending.
        /// </summary>
        public uint CurrentTime { get; private set; }
        public uint TerminationTime { get; private set; }
        /// <summary>
        /// Sent as Duration in seconds on both subscribe and refresh; the keep-alive interval stays
        /// fixed at 60 s whatever this value is.
        /// </summary>
        public uint SubscriptionDuration { get; set; } = 3600;
        /// <summary>
        /// Used by OutputChannelToHdmi as the HDMI window id; it is cast to int there.
        /// </summary>
        public uint HdmiOutputChannel { get; set; } = 1;

        public event EventHandler<NVRAlarmReceivedEventArgs> AlarmReceived;
        public event EventHandler<NVRDeviceStatusEventArgs> StatusChanged;
        public event EventHandler<NVRLogMessageEventArgs> LogMessage;
        public event EventHandler<NVRDeviceEventArgs> NVRDisconnected;
        public event EventHandler<NVRSubscriptionFailedEventArgs> SubscriptionFailed;

        /// <summary>
        /// Stores the connection settings only; no network activity happens until a method is
        /// called. A null localIP falls back to the fixed address in the next lines, and that
        /// address is both advertised to the NVR and bound by the listener.
        /// </summary>
        public NVRDeviceService(string ip, string credential, uint localPort = 8990, string localIP = null, string username = "admin")
        {
            IP = ip;
            Credential = credential;
            Username = username;
            LocalPort = localPort;
            LocalIPAddress = localIP ?? "203.0.113.192";
            Name = $"NVR-{ip}";
            _authHelper = new DigestAuthHelper();
        }

        /// <summary>
        /// Returns true only when the device answers with ResponseCode 0 and ResponseString
        /// "Succeed". Also called from ResubscribeCallback, which relies on CleanupSubscription
        /// having cleared IsSubscribed first.
        /// </summary>
        public bool Subscribe()
        {
            try
            {
                // Guards against a second subscription; the caller must Unsubscribe, or have the
                // state cleaned up, before subscribing again.
                if (IsSubscribed)
                {
                    OnLogMessage("⚠️ 已存在订阅，请先取消当前订阅", LogType.Warning);
                    return false;
                }

                OnLogMessage($"步骤1：开始创建NVR事件告警订阅 [{IP}]", LogType.Info);

                string url = $"http://{IP}/LAPI/V1.0/System/Event/Subscription";
                OnLogMessage($"请求URL: {url}", LogType.Info);

                // The callback address is sent twice: as separate IPAddress/Port fields and as a
                // combined "ip:port" ReceiveAddr. Both must match the address the listener later
                // binds.
                var subscribeData = new NVRSubscribeEventData
                {
                    AddressType = 0,
                    IPAddress = LocalIPAddress,
                    Port = LocalPort,
                    Duration = SubscriptionDuration,
                    Type = 0xFFFFF,
                    ImagePushMode = 0,
                    ReceiveAddr = $"{LocalIPAddress}:{LocalPort}"
                };

                string jsonData = _authHelper.Serialize(subscribeData);
                byte[] postData = Encoding.UTF8.GetBytes(jsonData);
                OnLogMessage($"请求数据: {jsonData}", LogType.Info);

                byte[] bytes = _authHelper.DigestRequest("POST", url, postData, Credential, Username);
                string result = Encoding.UTF8.GetString(bytes);

                OnLogMessage($"步骤2：NVR返回订阅响应", LogType.Info);
                OnLogMessage($"订阅响应: {result}", LogType.Info);

                var responseRoot = _authHelper.Deserialize<NVRSubscriptionRootResponse>(result);
                uint responseCode = responseRoot.Response.ResponseCode;
                string responseString = responseRoot.Response.ResponseString;

                if (responseCode == 0 && responseString == "Succeed")
                {
                    // Data can arrive as a typed object, a JSON string or a generic JSON node;
                    // ParseSubscriptionData normalizes all three. If it is null, the id fields
                    // keep their previous values.
                    var data = ParseSubscriptionData(responseRoot.Response.Data);
                    if (data != null)
                    {
                        SubscriptionId = data.ID;
                        SubscriptionReference = data.Reference;
                        CurrentTime = data.CurrentTime;
                        TerminationTime = data.TerminationTime;
                    }

                    OnLogMessage($"✅ NVR订阅成功，ID: {SubscriptionId}", LogType.Success);
                    OnLogMessage($"订阅周期: {SubscriptionDuration}秒", LogType.Info);
                    
                    // A successful subscribe resets the shared counter, so a resubscribe that
                    // recovers clears earlier refresh failures.
                    _keepAliveFailureCount = 0;
                    IsSubscribed = true;
                    OnStatusChanged($"状态: 已订阅 [{IP}]", true);

                    // The listener is started after IsSubscribed is set, and its own startup
                    // errors are only logged, so this method still returns true if binding the
                    // port later fails.
                    StartAlarmListener();
                    StartKeepAlive();
                    return true;
                }
                else
                {
                    string errorMsg = $"订阅失败，响应码: {responseCode}, 描述: {responseString}";
                    OnLogMessage($"❌ {errorMsg}", LogType.Error);
                    OnSubscriptionFailed(SubscriptionFailureType.InitialSubscriptionFailed, errorMsg, responseCode, responseString, 1);
                    OnStatusChanged($"状态: 订阅失败 [{IP}]", false);
                    return false;
                }
            }
            catch (WebException ex)
            {
                string errorMsg = $"网络请求异常: {ex.Message}";
                OnLogMessage($"❌ {errorMsg}", LogType.Error);
                OnSubscriptionFailed(SubscriptionFailureType.NetworkException, errorMsg, null, null, 1);
                OnStatusChanged($"状态: 订阅失败-网络异常 [{IP}]", false);
                return false;
            }
            catch (Exception ex)
            {
                string errorMsg = $"订阅过程中发生异常: {ex.Message}";
                OnLogMessage($"❌ {errorMsg}", LogType.Error);
                OnSubscriptionFailed(SubscriptionFailureType.NetworkException, errorMsg, null, null, 1);
                OnStatusChanged($"状态: 订阅失败-异常 [{IP}]", false);
                return false;
            }
        }

        /// <summary>
        /// Runs from the keep-alive timer callback, and can also be called directly. On success it
        /// re-arms the timer; on failure it either cleans up and schedules a resubscribe or, on the
        /// third consecutive failure, declares the device disconnected.
        /// </summary>
        public bool RefreshSubscription()
        {
            try
            {
                if (!IsSubscribed || SubscriptionId == 0)
                {
                    OnLogMessage($"[{IP}] 未订阅，无法刷新", LogType.Warning);
                    return false;
                }

                string url = $"http://{IP}/LAPI/V1.0/System/Event/Subscription/{SubscriptionId}";
                
                // The new window is computed locally: with CurrentTime 1000 and Duration 3600,
                // TerminationTime becomes 4600. The device's reply may then replace
                // TerminationTime below.
                CurrentTime = GetCurrentUnixTimestamp();
                TerminationTime = CurrentTime + SubscriptionDuration;

                var refreshRequest = new NVRRefreshSubscriptionRequest
                {
                    ID = SubscriptionId,
                    Duration = SubscriptionDuration,
                    Reference = SubscriptionReference,
                    CurrentTime = CurrentTime,
                    TerminationTime = TerminationTime
                };

                string jsonData = _authHelper.Serialize(refreshRequest);
                byte[] postData = Encoding.UTF8.GetBytes(jsonData);

                byte[] bytes = _authHelper.DigestRequest("PUT", url, postData, Credential, Username);
                string result = Encoding.UTF8.GetString(bytes);

                OnLogMessage($"[{IP}] 刷新订阅响应: {result}", LogType.Info);

                var responseRoot = _authHelper.Deserialize<NVRSubscriptionRootResponse>(result);
                uint responseCode = responseRoot.Response.ResponseCode;
                string responseString = responseRoot.Response.ResponseString;

                if (responseCode == 0 && responseString == "Succeed")
                {
                    var data = ParseSubscriptionData(responseRoot.Response.Data);
                    _keepAliveFailureCount = 0;
                    
                    if (data != null )
                    {
                        OnLogMessage($"[{IP}] ✅ 订阅刷新成功，新的结束时间: {UnixTimestampToDateTime(data.TerminationTime)}", LogType.Success);
                        TerminationTime = data.TerminationTime;
                    }
                    
                    // Re-arming here is what keeps the one-shot keep-alive timer repeating.
                    StartKeepAlive();
                    return true;
                }
                else
                {
                    string errorMsg = $"订阅刷新失败，响应码: {responseCode}, 描述: {responseString}";
                    OnLogMessage($"[{IP}] ⚠️ {errorMsg}", LogType.Warning);
                    
                    // Same counting as HandleKeepAliveFailure, repeated inline so that a
                    // device-side rejection is also logged with its response code.
                    _keepAliveFailureCount++;
                    OnLogMessage($"[{IP}] ⚠️ 保活失败计数: {_keepAliveFailureCount}/{MAX_KEEPALIVE_FAILURE_COUNT}", LogType.Warning);
                    
                    if (_keepAliveFailureCount >= MAX_KEEPALIVE_FAILURE_COUNT)
                    {
                        OnLogMessage($"[{IP}] ❌ 连续 {MAX_KEEPALIVE_FAILURE_COUNT} 次保活失败，NVR可能已断链", LogType.Error);
                        // At the limit no resubscribe is scheduled, so recovery is left to whoever
                        // handles NVRDisconnected.
                        OnNVRDisconnected();
                        return false;
                    }
                    
                    // Below the limit the subscription is dropped locally (without a DELETE to the
                    // device) and a fresh Subscribe is retried after 60 s.
                    CleanupSubscription();
                    StartResubscribeTimer();
                    return false;
                }
            }
            catch (Exception ex)
            {
                OnLogMessage($"[{IP}] 刷新订阅失败: {ex.Message}", LogType.Error);
                HandleKeepAliveFailure();
                return false;
            }
        }

        /// <summary>
        /// Sends DELETE for the current id. Local state is cleared only when the device confirms;
        /// on a rejected reply or an exception the subscription, timers and listener stay as they
        /// were.
        /// </summary>
        public bool Unsubscribe()
        {
            try
            {
                if (!IsSubscribed || SubscriptionId == 0)
                {
                    OnLogMessage($"[{IP}] 未订阅，无需取消", LogType.Warning);
                    return false;
                }

                string url = $"http://{IP}/LAPI/V1.0/System/Event/Subscription/{SubscriptionId}";
                OnLogMessage($"[{IP}] 正在取消订阅，ID: {SubscriptionId}", LogType.Info);

                byte[] bytes = _authHelper.DigestRequest("DELETE", url, null, Credential, Username);
                string result = Encoding.UTF8.GetString(bytes);

                OnLogMessage($"[{IP}] 取消订阅响应: {result}", LogType.Info);

                var response = _authHelper.Deserialize<NVRSubscriptionRootResponse>(result);
                uint responseCode = response.Response.ResponseCode;
                string responseString = response.Response.ResponseString;

                if (responseCode == 0 && responseString == "Succeed")
                {
                    OnLogMessage($"[{IP}] ✅ 订阅取消成功", LogType.Success);
                    CleanupSubscription();
                    return true;
                }
                else
                {
                    OnLogMessage($"[{IP}] ⚠️ 订阅取消失败，响应码: {responseCode}", LogType.Warning);
                    return false;
                }
            }
            catch (Exception ex)
            {
                OnLogMessage($"[{IP}] 取消订阅失败: {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Stops both timers and the listener, then clears the subscription fields. This brings the
        /// object back to the state Subscribe requires, which is why the resubscribe path calls it
        /// first.
        /// </summary>
        private void CleanupSubscription()
        {
            StopKeepAlive();
            StopResubscribeTimer();
            StopAlarmListener();
            IsSubscribed = false;
            SubscriptionId = 0;
            SubscriptionReference = null;
            OnStatusChanged($"状态: 未订阅 [{IP}]", false);
        }

        /// <summary>
        /// Returns the channel list, or null when the request fails, the response is not a success,
        /// or Data is missing. An empty list is passed through as is.
        /// </summary>
        public List<NVRChannelDetailInfo> QueryChannels()
        {
            try
            {
                string url = $"http://{IP}/LAPI/V1.0/Channels/System/ChannelDetailInfos";

                byte[] bytes = _authHelper.DigestRequest("GET", url, null, Credential, Username);
                string result = Encoding.UTF8.GetString(bytes);

                OnLogMessage($"[NVRDeviceService-{IP}] 查询通道响应: {result}", LogType.Info);

                var response = _authHelper.Deserialize<NVRLAPIResponse>(result);
                if (IsResponseSuccess(response))
                {
                    List<NVRChannelDetailInfo> channels = null;
                    if (response.Response.Data != null)
                    {
                        // Response.Data is untyped, so it is re-serialized and read back as
                        // NVRChannelDetailData to get a typed object.
                        string dataJson = _authHelper.Serialize(response.Response.Data);
                        var data = _authHelper.Deserialize<NVRChannelDetailData>(dataJson);
                        channels = data?.DetailInfos;
                    }

                    if (channels != null)
                    {
                        OnLogMessage($"[NVRDeviceService-{IP}] ✅ 查询到 {channels.Count} 个通道", LogType.Success);
                    }
                    return channels;
                }
                else
                {
                    OnLogMessage($"[NVRDeviceService-{IP}] ⚠️ 查询通道失败", LogType.Warning);
                    return null;
                }
            }
            catch (Exception ex)
            {
                OnLogMessage($"[NVRDeviceService-{IP}] 查询通道失败: {ex.Message}", LogType.Error);
                return null;
            }
        }

        /// <summary>
        /// windowId appears both in the URL path and in the request body; the request counts as
        /// successful only on code 0 with "Succeed".
        /// </summary>
        public bool SetHdmiOutput(int windowId, int channelId, int streamType = 0)
        {
            try
            {
                string url = $"http://{IP}/LAPI/V1.0/System/HDMI/{windowId}/Output";

                var request = new NVRHdmiOutputRequest
                {
                    WindowId = windowId,
                    ChannelId = channelId,
                    StreamType = streamType
                };

                string jsonData = _authHelper.Serialize(request);
                byte[] postData = Encoding.UTF8.GetBytes(jsonData);

                byte[] bytes = _authHelper.DigestRequest("PUT", url, postData, Credential, Username);
                string result = Encoding.UTF8.GetString(bytes);

                OnLogMessage($"[{IP}] 设置HDMI输出响应: {result}", LogType.Info);

                var response = _authHelper.Deserialize<NVRLAPIResponse>(result);
                if (IsResponseSuccess(response))
                {
                    OnLogMessage($"[{IP}] ✅ 成功设置HDMI输出: 窗口{windowId} -> 通道{channelId}", LogType.Success);
                    return true;
                }
                else
                {
                    OnLogMessage($"[{IP}] ⚠️ 设置HDMI输出失败", LogType.Warning);
                    return false;
                }
            }
            catch (Exception ex)
            {
                OnLogMessage($"[{IP}] 设置HDMI输出失败: {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Routes a channel to the configured HdmiOutputChannel window using the default stream
        /// type 0.
        /// </summary>
        public bool OutputChannelToHdmi(int channelId)
        {
            return SetHdmiOutput((int)HdmiOutputChannel, channelId);
        }

        /// <summary>
        /// channelId is zero-based and the URL is one-based, so channel 0 is sent to
        /// /Channels/1/PTZ/PTZCtrl. Para1 and Para2 default to 5, and all three parameters are
        /// passed through unchanged.
        /// </summary>
        public bool PTZControl(int channelId, uint ptzCmd, uint para1 = 5, uint para2 = 5, uint para3 = 0)
        {
            try
            {
                string url = $"http://{IP}/LAPI/V1.0/Channels/{channelId + 1}/PTZ/PTZCtrl";

                var ptzInfo = new NVRPTZCommandInfo
                {
                    PTZCmd = ptzCmd,
                    Para1 = para1,
                    Para2 = para2,
                    Para3 = para3
                };

                string jsonData = _authHelper.Serialize(ptzInfo);
                byte[] postData = Encoding.UTF8.GetBytes(jsonData);

                byte[] bytes = _authHelper.DigestRequest("PUT", url, postData, Credential, Username);

                var response = _authHelper.Deserialize<NVRLAPIResponse>(Encoding.UTF8.GetString(bytes));
                if (!IsResponseSuccess(response))
                {
                    OnLogMessage($"[{IP}] ⚠️ 通道{channelId} PTZ控制失败", LogType.Warning);
                    return false;
                }

                OnLogMessage($"[{IP}] 通道{channelId} PTZ控制执行成功", LogType.Success);
                return true;
            }
            catch (Exception ex)
            {
                OnLogMessage($"[{IP}] 通道{channelId} PTZ控制失败: {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Sends the Stop value of NVRAlarmService.PTZCommand with all three parameters set to 0,
        /// overriding the defaults of 5 that PTZControl would otherwise use.
        /// </summary>
        public bool PTZStop(int channelId)
        {
            return PTZControl(channelId, (uint)NVRAlarmService.PTZCommand.Stop, 0, 0, 0);
        }

        /// <summary>
        /// 设备本地Web按键控制
        /// </summary>
        /// <param name="button">键</param>
        /// <param name="status">键状态</param>
        /// <returns>是否成功</returns>
        public bool HMICtrl(uint button, uint status)
        {
            try
            {
                // The JSON is built by string interpolation rather than the serializer. Both
                // values are unsigned integers, so no quoting or escaping is needed; button 3 with
                // status 1 yields {"Button":3,"Status":1}.
                string url = $"http://{IP}/LAPI/V1.0/System/Private/HMI/Ctrl";

                // 构建JSON数据
                string jsonData = $"{{\"Button\":{button},\"Status\":{status}}}";
                byte[] postData = System.Text.Encoding.UTF8.GetBytes(jsonData);

                // PUT请求
                byte[] bytes = _authHelper.DigestRequest("PUT", url, postData, Credential, Username);

                var response = _authHelper.Deserialize<NVRLAPIResponse>(Encoding.UTF8.GetString(bytes));
                if (!IsResponseSuccess(response))
                {
                    OnLogMessage($"[{IP}] ⚠️ HMI控制失败: Button={button}, Status={status}", LogType.Warning);
                    return false;
                }

                OnLogMessage($"[{IP}] HMI控制: Button={button}, Status={status}", LogType.Success);
                return true;
            }
            catch (Exception ex)
            {
                OnLogMessage($"[{IP}] HMI控制失败: Button={button}, Status={status}, {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// 设置通道照明控制
        /// </summary>
        /// <param name="channelId">通道ID（从0开始）</param>
        /// <param name="lightType">灯光类型</param>
        /// <param name="lightMode">灯光控制模式</param>
        /// <returns>是否成功</returns>
        public bool SetLightControl(int channelId, uint lightType, uint lightMode)
        {
            try
            {
                // Uses the same zero-based to one-based channel mapping as the PTZ calls.
                string url = $"http://{IP}/LAPI/V1.0/Channels/{channelId + 1}/SupplementLight";

                var request = new NVRLightControlRequest
                {
                    LightType = lightType,
                    LightMode = lightMode
                };

                string jsonData = _authHelper.Serialize(request);
                byte[] postData = Encoding.UTF8.GetBytes(jsonData);

                byte[] bytes = _authHelper.DigestRequest("PUT", url, postData, Credential, Username);
                string result = Encoding.UTF8.GetString(bytes);

                OnLogMessage($"[{IP}] 通道{channelId} 灯光控制响应: {result}", LogType.Info);

                var response = _authHelper.Deserialize<NVRLAPIResponse>(result);
                if (IsResponseSuccess(response))
                {
                    OnLogMessage($"[{IP}] ✅ 通道{channelId} 灯光设置成功", LogType.Success);
                    return true;
                }
                else
                {
                    OnLogMessage($"[{IP}] ⚠️ 通道{channelId} 灯光设置失败", LogType.Warning);
                    return false;
                }
            }
            catch (Exception ex)
            {
                OnLogMessage($"[{IP}] 通道{channelId} 灯光控制失败: {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// 查询所有PTZ预置位
        /// </summary>
        /// <param name="channelId">通道ID（从0开始）</param>
        /// <returns>预置位列表</returns>
        public NVRPresetListData QueryPresets(int channelId)
        {
            try
            {
                // Requests a single page of at most 200 presets starting at offset 0; later pages
                // are never requested.
                string url = $"http://{IP}/LAPI/V1.0/Channels/{channelId + 1}/PTZ/Presets?Limit=200&Offset=0";

                byte[] bytes = _authHelper.DigestRequest("GET", url, null, Credential, Username);
                string result = Encoding.UTF8.GetString(bytes);

             
                var response = _authHelper.Deserialize<NVRLAPIResponse>(result);
                if (IsResponseSuccess(response))
                {
                    NVRPresetListData data = null;
                    // Uses Data directly if it is already typed; otherwise it goes through the
                    // same serialize/deserialize round trip as QueryChannels.
                    if (response.Response.Data is NVRPresetListData presetListData)
                    {
                        data = presetListData;
                    }
                    else if (response.Response.Data != null)
                    {
                        string dataJson = _authHelper.Serialize(response.Response.Data);
                        data = _authHelper.Deserialize<NVRPresetListData>(dataJson);
                    }

                    // Logs the device-reported Nums rather than the list length. The data is
                    // returned even when PresetInfos is null.
                    if (data != null && data.PresetInfos != null)
                    {
                        OnLogMessage($"[{IP}] 通道{channelId} 查询到 {data.Nums} 个预置位", LogType.Success);
                    }
                    return data;
                }

                // A response that is not a success yields null with no log entry, unlike an
                // exception, which is logged.
                return null;
            }
            catch (Exception ex)
            {
                OnLogMessage($"[{IP}] 通道{channelId} 查询预置位失败: {ex.Message}", LogType.Error);
                return null;
            }
        }

        /// <summary>
        /// 转到指定预置位
        /// </summary>
        /// <param name="channelId">通道ID（从0开始）</param>
        /// <param name="presetId">预置位ID</param>
        /// <returns>是否成功</returns>
        public bool GotoPreset(int channelId, long presetId)
        {
            try
            {
                // presetId goes into the path as is (not offset), while the channel is shifted by
                // one.
                string url = $"http://{IP}/LAPI/V1.0/Channels/{channelId + 1}/PTZ/Presets/{presetId}/goto";

                // The PUT carries an empty JSON object, so the request still has a body.
                byte[] postData = System.Text.Encoding.UTF8.GetBytes("{}");

                byte[] bytes = _authHelper.DigestRequest("PUT", url, postData, Credential, Username);
                string result = Encoding.UTF8.GetString(bytes);

                var response = _authHelper.Deserialize<NVRLAPIResponse>(result);
                if (IsResponseSuccess(response))
                {
                    OnLogMessage($"[{IP}] ✅ 通道{channelId} 成功转到预置位 {presetId}", LogType.Success);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                OnLogMessage($"[{IP}] 通道{channelId} 转到预置位失败: {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// 查询对焦模式是否为全自动对焦
        /// </summary>
        /// <param name="channelId">通道ID（从0开始）</param>
        /// <returns>Mode为0（全自动对焦）时返回true</returns>
        public bool CheckFocusMode(int channelId)
        {
            // Returns true only when the device reports Mode 0. A failed request, missing data or
            // any other mode all return false, so a caller cannot tell an error from a manual
            // focus mode.
            try
            {
                string url = $"http://{IP}/LAPI/V1.0/Channels/{channelId + 1}/Image/FocusInfo";

                byte[] bytes = _authHelper.DigestRequest("GET", url, null, Credential, Username);
                string result = Encoding.UTF8.GetString(bytes);

                var response = _authHelper.Deserialize<NVRLAPIResponse>(result);
                if (IsResponseSuccess(response))
                {
                    NVRFocusInfo focusInfo = null;
                    if (response.Response.Data is NVRFocusInfo focusInfoData)
                    {
                        focusInfo = focusInfoData;
                    }
                    else if (response.Response.Data != null)
                    {
                        string dataJson = _authHelper.Serialize(response.Response.Data);
                        focusInfo = _authHelper.Deserialize<NVRFocusInfo>(dataJson);
                    }

                    if (focusInfo != null)
                    {
                        return focusInfo.Mode == 0;
                    }
                }

                return false;
            }
            catch (Exception ex)
            {
                OnLogMessage($"[{IP}] 通道{channelId} 查询对焦参数失败: {ex.Message}", LogType.Error);

                return false;
            }
        }

        /// <summary>
        /// 设置对焦参数
        /// </summary>
        /// <param name="channelId">通道ID（从0开始）</param>
        /// <param name="mode">对焦模式（0-全自动对焦）</param>
        /// <param name="scene">对焦场景</param>
        /// <returns>是否成功</returns>
        public bool SetFocusInfo(int channelId, uint mode, uint scene)
        {
            try
            {
                string url = $"http://{IP}/LAPI/V1.0/Channels/{channelId + 1}/Image/FocusInfo";

                // Only Mode and Scene are set on the object that is sent; the other members of
                // NVRFocusInfo are left at their defaults.
                var focusInfo = new NVRFocusInfo
                {
                    Mode = mode,
                    Scene = scene
                };

                string jsonData = _authHelper.Serialize(focusInfo);
                byte[] postData = Encoding.UTF8.GetBytes(jsonData);

                byte[] bytes = _authHelper.DigestRequest("PUT", url, postData, Credential, Username);
                string result = Encoding.UTF8.GetString(bytes);

                var response = _authHelper.Deserialize<NVRLAPIResponse>(result);
                if (IsResponseSuccess(response))
                {
                    OnLogMessage($"[{IP}] ✅ 通道{channelId} 对焦参数设置成功", LogType.Success);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                OnLogMessage($"[{IP}] 通道{channelId} 设置对焦参数失败: {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Tests reachability and credentials with a PUT of "{}" to the login endpoint. It returns
        /// true only on a success reply and changes no subscription state.
        /// </summary>
        public bool ValidateDevice()
        {
            try
            {
                string url = $"http://{IP}/LAPI/V1.0/System/Security/Login";
                byte[] postData = System.Text.Encoding.UTF8.GetBytes("{}");

                byte[] bytes = _authHelper.DigestRequest("PUT", url, postData, Credential, Username);
                string result = Encoding.UTF8.GetString(bytes);

                var response = _authHelper.Deserialize<NVRLAPIResponse>(result);
                if (IsResponseSuccess(response))
                {
                    OnLogMessage($"[{IP}] ✅ NVR登录成功", LogType.Success);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                OnLogMessage($"[{IP}] NVR登录失败: {ex.Message}", LogType.Error);
                return false;
            }
        }

        /// <summary>
        /// Only creates and registers the listener; HttpListener.Start runs later on the background
        /// thread, so IsListening becomes true there, and a failure to bind is logged by
        /// ListenForAlarms rather than here.
        /// </summary>
        private void StartAlarmListener()
        {
            if (IsListening)
                return;

            string listenUrl = $"http://{LocalIPAddress}:{LocalPort}/";

            try
            {
                _alarmListener = new HttpListener();
                _alarmListener.Prefixes.Add(listenUrl);
                
                // A background thread, so the blocking GetContext loop does not keep the process
                // alive on exit.
                _listenerThread = new Thread(ListenForAlarms);
                _listenerThread.IsBackground = true;
                _listenerThread.Start();

                OnLogMessage($"[{IP}] ✅ 告警接收服务启动中... 监听地址: {listenUrl}", LogType.Success);
            }
            catch (Exception ex)
            {
                OnLogMessage($"[{IP}] ❌ 启动监听失败: {ex.Message}", LogType.Error);
            }
        }

        /// <summary>
        /// IsListening is cleared first so the accept loop ends. Closing the listener makes the
        /// blocked GetContext throw HttpListenerException, which breaks the loop. Both references
        /// are nulled so StartAlarmListener can build a new listener.
        /// </summary>
        private void StopAlarmListener()
        {
            IsListening = false;
            if (_alarmListener != null && _alarmListener.IsListening)
            {
                try
                {
                    _alarmListener.Close();
                    OnLogMessage($"[{IP}] 已停止告警监听服务", LogType.Info);
                }
                catch (Exception ex)
                {
                    OnLogMessage($"[{IP}] 停止监听异常: {ex.Message}", LogType.Error);
                }
            }
            _alarmListener = null;
            _listenerThread = null;
        }

        /// <summary>
        /// Accept loop on the listener thread. It runs while IsListening is true; each request is
        /// handed to the thread pool so a slow handler does not delay accepting the next push.
        /// </summary>
        private void ListenForAlarms()
        {
            try
            {
                _alarmListener.Start();
                IsListening = true;
                OnLogMessage($"[{IP}] ✅ 告警接收服务已运行，等待NVR推送告警...", LogType.Success);

                while (IsListening)
                {
                    try
                    {
                        var context = _alarmListener.GetContext();
                        // context is captured per iteration, so each work item handles its own
                        // request. AlarmReceived can therefore fire concurrently on several pool
                        // threads.
                        ThreadPool.QueueUserWorkItem(state => HandleRequest(context));
                    }
                    catch (HttpListenerException)
                    {
                        // Treated as the shutdown signal produced by Close in StopAlarmListener.
                        break;
                    }
                    catch (Exception ex)
                    {
                        OnLogMessage($"[{IP}] ⚠️ 监听异常: {ex.Message}", LogType.Warning);
                        // Other exceptions leave the loop running unless a stop was requested in
                        // the meantime.
                        if (!IsListening)
                            break;
                        continue;
                    }
                }
            }
            catch (HttpListenerException ex)
            {
                // Error code 5 from Start is reported as a permission error; in that case
                // IsListening never becomes true.
                if (ex.ErrorCode == 5)
                {
                    OnLogMessage($"[{IP}] ❌ 权限错误：请以管理员身份运行程序！", LogType.Error);
                }
                else
                {
                    OnLogMessage($"[{IP}] ❌ HttpListener 错误: {ex.Message}", LogType.Error);
                }
            }
            catch (Exception ex)
            {
                OnLogMessage($"[{IP}] ❌ 未知错误: {ex.Message}", LogType.Error);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. Every request is logged, but only a POST to
        /// ALARM_NOTIFICATION_PATH is parsed. The response is always closed in finally, including
        /// for ignored paths and parse failures.
        /// </summary>
        private void HandleRequest(HttpListenerContext context)
        {
            var request = context.Request;

            try
            {
                OnLogMessage($"[{IP}] 📥 收到HTTP请求: {request.HttpMethod} {request.Url}", LogType.Info);

                if (!request.Url.LocalPath.Equals(ALARM_NOTIFICATION_PATH, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (request.HttpMethod != "POST")
                {
                    return;
                }

                string postData;
                // Decodes with the request's declared content encoding, then reads the whole body
                // before parsing.
                using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                {
                    postData = reader.ReadToEnd();
                }

                OnLogMessage($"[{IP}] 📥 收到NVR告警回调:", LogType.Info);
                OnLogMessage($"[{IP}] {postData}", LogType.Info);

                var alarmNotification = JsonConvert.DeserializeObject<NVRAlarmNotification>(postData);
                // Payloads without AlarmInfo, and JSON that deserializes to null, are dropped
                // silently; malformed JSON throws into the catch below.
                if (alarmNotification?.AlarmInfo != null)
                {
                    var alarmInfo = alarmNotification.AlarmInfo;
                    // The device's Unix seconds are converted to local time before they are logged
                    // and passed to subscribers.
                    var alarmTime = UnixTimestampToDateTime(alarmInfo.TimeStamp);

                    string logMsg = $"🔔 告警类型: {alarmInfo.AlarmType}\n" +
                                   $"🕒 时间: {alarmTime:yyyy-MM-dd HH:mm:ss}\n" +
                                   $"📹 通道: {alarmInfo.AlarmSrcName} (ID:{alarmInfo.Channel})";

                    OnLogMessage(logMsg, LogType.Alarm);
                 
                    // The raw JSON is forwarded alongside the parsed object, so subscribers can
                    // read fields the model does not map.
                    OnAlarmReceived(alarmNotification, alarmTime, postData);
                }
            }
            catch (Exception ex)
            {
                OnLogMessage($"[{IP}] ❌ 处理告警请求失败: {ex.Message}", LogType.Error);
            }
            finally
            {
                // 应答并关闭连接，推送方不必等待超时
                try { context.Response.Close(); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Replaces any existing keep-alive timer with a fresh one-shot timer (period Infinite), so
        /// only one refresh is ever pending.
        /// </summary>
        private void StartKeepAlive()
        {
            if (_refreshTimer != null)
            {
                _refreshTimer.Dispose();
            }

            OnLogMessage($"[{IP}] 保活定时器已启动，保活间隔: {KEEPALIVE_INTERVAL_SECONDS}秒", LogType.Info);
            _refreshTimer = new Timer(RefreshSubscriptionCallback, null, KEEPALIVE_INTERVAL_SECONDS * 1000, Timeout.Infinite);
        }

        private void StopKeepAlive()
        {
            if (_refreshTimer != null)
            {
                _refreshTimer.Dispose();
                _refreshTimer = null;
                OnLogMessage($"[{IP}] 已停止订阅刷新定时器", LogType.Info);
            }
        }

        /// <summary>
        /// Timer-thread entry point. RefreshSubscription already catches its own exceptions, so
        /// this catch only covers anything that escapes it.
        /// </summary>
        private void RefreshSubscriptionCallback(object state)
        {
            try
            {
                RefreshSubscription();
            }
            catch (Exception ex)
            {
                OnLogMessage($"[{IP}] 定时刷新订阅异常: {ex.Message}", LogType.Error);
            }
        }

        /// <summary>
        /// Like StartKeepAlive, this replaces any pending timer, so at most one resubscribe attempt
        /// is scheduled.
        /// </summary>
        private void StartResubscribeTimer()
        {
            if (_resubscribeTimer != null)
            {
                _resubscribeTimer.Dispose();
            }

            OnLogMessage($"[{IP}] 重新订阅定时器已启动，将在 {KEEPALIVE_INTERVAL_SECONDS} 秒后重试订阅...", LogType.Info);
            _resubscribeTimer = new Timer(ResubscribeCallback, null, KEEPALIVE_INTERVAL_SECONDS * 1000, Timeout.Infinite);
        }

        private void StopResubscribeTimer()
        {
            if (_resubscribeTimer != null)
            {
                _resubscribeTimer.Dispose();
                _resubscribeTimer = null;
            }
        }

        /// <summary>
        /// Disposes its own timer before calling Subscribe. A successful Subscribe resets the
        /// counter and starts a keep-alive; a failure counts toward the shared limit and either
        /// re-arms this timer or raises NVRDisconnected.
        /// </summary>
        private void ResubscribeCallback(object state)
        {
            try
            {
                OnLogMessage($"[{IP}] ⏰ 重新订阅定时器触发，开始重新订阅...", LogType.Info);
                StopResubscribeTimer();
                
                // Subscribe raises its own SubscriptionFailed and StatusChanged events on failure,
                // in addition to the counting done here.
                bool success = Subscribe();
                if (!success)
                {
                    _keepAliveFailureCount++;
                    if (_keepAliveFailureCount >= MAX_KEEPALIVE_FAILURE_COUNT)
                    {
                        OnLogMessage($"[{IP}] ❌ 连续 {MAX_KEEPALIVE_FAILURE_COUNT} 次失败，NVR可能已断链", LogType.Error);
                        OnNVRDisconnected();
                    }
                    else
                    {
                        StartResubscribeTimer();
                    }
                }
            }
            catch (Exception ex)
            {
                OnLogMessage($"[{IP}] 重新订阅定时器回调异常: {ex.Message}", LogType.Error);
                _keepAliveFailureCount++;
                if (_keepAliveFailureCount < MAX_KEEPALIVE_FAILURE_COUNT)
                {
                    StartResubscribeTimer();
                }
                else
                {
                    OnNVRDisconnected();
                }
            }
        }

        /// <summary>
        /// Used by the exception path of RefreshSubscription. With MAX 3, the first two failures
        /// each clean up and schedule a resubscribe 60 s later, and the third raises
        /// NVRDisconnected instead.
        /// </summary>
        private void HandleKeepAliveFailure()
        {
            _keepAliveFailureCount++;
            OnLogMessage($"[{IP}] ⚠️ 保活失败计数: {_keepAliveFailureCount}/{MAX_KEEPALIVE_FAILURE_COUNT}", LogType.Warning);
            
            if (_keepAliveFailureCount >= MAX_KEEPALIVE_FAILURE_COUNT)
            {
                OnNVRDisconnected();
            }
            else
            {
                CleanupSubscription();
                StartResubscribeTimer();
            }
        }

        /// <summary>
        /// Normalizes the untyped Data field. A typed object is returned as is; a string is parsed
        /// as JSON unless it is empty or the literal "null"; any other object is round-tripped
        /// through the serializer. Null input returns null.
        /// </summary>
        private NVRSubscriptionResponseData ParseSubscriptionData(object data)
        {
            if (data == null)
                return null;

            if (data is NVRSubscriptionResponseData subscriptionData)
            {
                return subscriptionData;
            }
            else if (data is string str)
            {
                if (!string.IsNullOrEmpty(str) && str != "null")
                {
                    return _authHelper.Deserialize<NVRSubscriptionResponseData>(str);
                }
            }
            else
            {
                string dataJson = _authHelper.Serialize(data);
                return _authHelper.Deserialize<NVRSubscriptionResponseData>(dataJson);
            }
            return null;
        }

        /// <summary>
        /// Seconds since the Unix epoch in UTC, with the fraction truncated by the uint cast.
        /// </summary>
        private uint GetCurrentUnixTimestamp()
        {
            return (uint)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        /// <summary>
        /// Inverse of the timestamp: 60 gives the epoch plus one minute in UTC, which is then
        /// converted to the host's local time zone.
        /// </summary>
        private DateTime UnixTimestampToDateTime(long unixTime)
        {
            DateTime date = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return date.AddSeconds(unixTime).ToLocalTime();
        }

        /// <summary>
        /// Null-safe success test shared by the control methods. Both code 0 and the exact,
        /// case-sensitive string "Succeed" are required.
        /// </summary>
        private bool IsResponseSuccess(NVRLAPIResponse response)
        {
            return response != null && 
                   response.Response != null && 
                   response.Response.ResponseCode == 0 && 
                   response.Response.ResponseString == "Succeed";
        }

        protected virtual void OnAlarmReceived(NVRAlarmNotification alarmNotification, DateTime alarmTime, string rawJson = null)
        {
            AlarmReceived?.Invoke(this, new NVRAlarmReceivedEventArgs(alarmNotification, alarmTime, IP, rawJson));
        }

        protected virtual void OnStatusChanged(string status, bool isSubscribed)
        {
            StatusChanged?.Invoke(this, new NVRDeviceStatusEventArgs(status, isSubscribed, IP, Name));
        }

        /// <summary>
        /// Error, Warning, Alarm and Success messages also go to the Crestron console; Info
        /// messages reach subscribers only through the LogMessage event.
        /// </summary>
        protected virtual void OnLogMessage(string message, LogType logType)
        {
            if (logType == LogType.Error || logType == LogType.Warning || logType == LogType.Alarm || logType == LogType.Success)
            {
                CrestronConsole.PrintLine("[NVRDeviceService.OnLogMessage]" + message);
            }
            LogMessage?.Invoke(this, new NVRLogMessageEventArgs(message, logType, IP, Name));
        }

        /// <summary>
        /// Stops both timers and the listener and clears IsSubscribed. SubscriptionId,
        /// SubscriptionReference and the failure counter are left unchanged, and no further retry
        /// is scheduled.
        /// </summary>
        protected virtual void OnNVRDisconnected()
        {
            StopKeepAlive();
            StopResubscribeTimer();
            StopAlarmListener();
            IsSubscribed = false;
            // StatusChanged is raised before NVRDisconnected, so status handlers already see the
            // unsubscribed state.
            OnStatusChanged($"状态: NVR断链 [{IP}]", false);
            NVRDisconnected?.Invoke(this, new NVRDeviceEventArgs(IP, Name));
        }

        protected virtual void OnSubscriptionFailed(SubscriptionFailureType failureType, string errorMessage, uint? responseCode = null, string responseString = null, int failureCount = 1)
        {
            SubscriptionFailed?.Invoke(this, new NVRSubscriptionFailedEventArgs(failureType, errorMessage, IP, Name, responseCode, responseString, failureCount));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing true, a live subscription is first deleted on the device (a blocking
        /// network call), then all local resources are stopped. The finalizer path only sets the
        /// flag, and repeat calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    if (IsSubscribed)
                    {
                        Unsubscribe();
                    }
                    StopAlarmListener();
                    StopKeepAlive();
                    StopResubscribeTimer();
                }
                _disposed = true;
            }
        }

        /// <summary>
        /// Dispose(false) touches no managed objects, so a finalized instance never contacts the
        /// device.
        /// </summary>
        ~NVRDeviceService()
        {
            Dispose(false);
        }
    }
}
