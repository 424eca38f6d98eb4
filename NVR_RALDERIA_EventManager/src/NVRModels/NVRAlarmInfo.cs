using System;
using System.Collections.Generic;

namespace NVR_RALDERIA_EventManager.NVRModels
{
    /// <summary>
    /// HiLookVision 告警数据模型 - 根据文档 4.11.6 EvtNotificationMessage
    /// </summary>
    public class NVRAlarmInfo
    {
        /// <summary>
        /// 告警类型 - 必选
        /// </summary>
        public string AlarmType { get; set; }
        
        /// <summary>
        /// 告警级别 - 必选，1-低级告警，2-中级告警，3-高级告警
        /// </summary>
        public int AlarmLevel { get; set; }
        
        /// <summary>
        /// 时间戳 - 必选，单位：ms
        /// </summary>
        public long TimeStamp { get; set; }
        
        /// <summary>
        /// 告警序列号 - 必选，防止重复上报
        /// </summary>
        public int AlarmSeq { get; set; }
        
        /// <summary>
        /// 告警源ID - 必选，相对于ChannelType，告警源ID都是从1开始
        /// </summary>
        public int AlarmSrcID { get; set; }
        
        /// <summary>
        /// 告警源名称 - 必选，显示如Channel1, Channel2等
        /// </summary>
        public string AlarmSrcName { get; set; }
        
        /// <summary>
        /// 设备ID - 必选
        /// </summary>
        public string DeviceID { get; set; }
        
        /// <summary>
        /// 关联ID - 可选，如从IPC过来是chCode，从VCA过来是analysisEngineId
        /// </summary>
        public string RelatedID { get; set; }
        
        /// <summary>
        /// 状态描述 - 可选，根据实际业务推送
        /// </summary>
        public string StatusDescription { get; set; }
        
        /// <summary>
        /// 动作 - 可选
        /// </summary>
        public string Action { get; set; }
        
        /// <summary>
        /// 是否为告警开始 - 根据AlarmType判断，通常以"On"结尾为开始
        /// </summary>
        public bool IsAlarmStart => !string.IsNullOrEmpty(AlarmType) && AlarmType.EndsWith("On");
        
        /// <summary>
        /// 获取通道号（兼容旧代码）
        /// </summary>
        public int Channel 
        { 
            // This gives a plain integer channel number. The number parsed from the name takes
            // priority over AlarmSrcID: AlarmSrcName "Channel3" gives 3 even when AlarmSrcID is 5.
            // A null name, "Cam3", "Channel" or "ChannelA" falls back to AlarmSrcID. The value is
            // recomputed on every read, so changing either property changes the result.
            get 
            {
                // 尝试从AlarmSrcName解析通道号
                if (!string.IsNullOrEmpty(AlarmSrcName) && AlarmSrcName.StartsWith("Channel"))
                {
                    // 7 is the length of "Channel", so change both together. The StartsWith check
                    // guarantees at least 7 characters, so Substring cannot throw. A name of
                    // exactly "Channel" yields an empty string, which then fails to parse and
                    // drops to the fallback.
                    string channelStr = AlarmSrcName.Substring(7); // 去掉"Channel"前缀
                    // TryParse with default styles uses the current culture and accepts
                    // surrounding whitespace and a leading sign. So "Channel 12" gives 12 and
                    // "Channel-2" gives -2. A suffix outside the int range, such as
                    // "Channel99999999999", fails and reaches the fallback.
                    if (int.TryParse(channelStr, out int channel))
                        return channel;
                }
                // This is the fallback for a missing, unprefixed or non-numeric name. AlarmSrcID
                // is returned unchanged, including 0 when the field was never set.
                return AlarmSrcID;
            }
        }
    }
    
    /// <summary>
    /// HiLookVision 告警通知消息 - 根据文档 4.11.6
    /// </summary>
    public class NVRAlarmNotification
    {
        /// <summary>
        /// 简单引用定位订阅地址 - 可选
        /// </summary>
        public string Reference { get; set; }
        
        /// <summary>
        /// 告警基本信息 - 必选
        /// </summary>
        public NVRAlarmInfo AlarmInfo { get; set; }
        
        /// <summary>
        /// 关联对象 - 可选
        /// </summary>
        public NVRRelatedObjects RelatedObjects { get; set; }
    }
    
    /// <summary>
    /// 关联对象信息
    /// </summary>
    public class NVRRelatedObjects
    {
        /// <summary>
        /// 关联对象数量
        /// </summary>
        public int ObjectNum { get; set; }
        
        /// <summary>
        /// 关联对象列表
        /// </summary>
        public List<NVRObjectItem> ObjectList { get; set; }
    }
    
    /// <summary>
    /// 关联对象项目
    /// </summary>
    public class NVRObjectItem
    {
        /// <summary>
        /// 根据ObjectType找到要查询的对象类型，参见视频通道类型
        /// </summary>
        public int ObjectType { get; set; }
        
        /// <summary>
        /// 根据ObjectType找到要查询的对象的ID
        /// </summary>
        public int ObjectID { get; set; }
    }

    /// <summary>
    /// 通道详细信息 - 根据文档 4.3.2 POST /ISAPI/ContentMgmt/InputProxy/channelStatus
    /// </summary>
    public class NVRChannelDetailData
    {
        /// <summary>
        /// 获取到的通道数. 取值范围：[0,512]
        /// </summary>
        public int Nums { get; set; }
        
        /// <summary>
        /// 通道详细信息列表
        /// </summary>
        public List<NVRChannelDetailInfo> DetailInfos { get; set; }
    }
    
    /// <summary>
    /// 单个通道详细信息
    /// </summary>
    public class NVRChannelDetailInfo
    {
        /// <summary>
        /// 通道标识. 取值范围：[0,512]
        /// </summary>
        public int ID { get; set; }
        
        /// <summary>
        /// 通道名称
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// 通道类型：0-模拟（C），1-数字（D），2-IP（I）
        /// </summary>
        public int ChannelType { get; set; }
        
        /// <summary>
        /// 通道在线状态：0-离线，1-在线
        /// </summary>
        public int Status { get; set; }
        
        /// <summary>
        /// 通道包含流的路数
        /// </summary>
        public int StreamNums { get; set; }
        
        /// <summary>
        /// 设备种类：0-IPC，1-VCA，2-GBT28181，3-Onvif，4-私有接入协议，5-设备语音对讲，6-智能感知单元
        /// </summary>
        public int DeviceType { get; set; }
        
        /// <summary>
        /// 是否允许被分发给其他设备：0-不允许，1-允许
        /// </summary>
        public int AllowDistribution { get; set; }
        
        /// <summary>
        /// 添加方式：0-手动添加，1-自动添加
        /// </summary>
        public int AddType { get; set; }
        
        /// <summary>
        /// 前端协议接入时该值为0
        /// </summary>
        public int AccessProtocol { get; set; }
        
        /// <summary>
        /// 未连接原因：0-其他原因，1-网络不可用，2-密码错误，3-零通道（NVR无法连接楼宇对讲设备、门禁主机、人脸盒以及安全门禁盾构机）
        /// </summary>
        public int OffReason { get; set; }
        
        /// <summary>
        /// 标识同一台接入设备下每个视频源的ID，用于NVR与视频源的通道映射
        /// </summary>
        public int RemoteIndex { get; set; }
        
        /// <summary>
        /// 厂家编码，详见接入厂家代码
        /// </summary>
        public string Manufacturer { get; set; }
        
        /// <summary>
        /// 设备型号
        /// </summary>
        public string DeviceModel { get; set; }
        
        /// <summary>
        /// 国标编码
        /// </summary>
        public string GBID { get; set; }
        
        /// <summary>
        /// 通道接入地址对象
        /// </summary>
        public NVRChannelAddressInfo AddressInfo { get; set; }
        
        /// <summary>
        /// 是否是PoE端口：0-否，1-是
        /// </summary>
        public int IsPoEPort { get; set; }
        
        /// <summary>
        /// PoE供电方式：0-802.3af，1-802.3at
        /// </summary>
        public int PoEStatus { get; set; }
        
        /// <summary>
        /// 判断通道是否在线（兼容旧代码）
        /// </summary>
        public bool IsOnline => Status == 1;
    }
    
    /// <summary>
    /// 通道接入地址信息
    /// </summary>
    public class NVRChannelAddressInfo
    {
        /// <summary>
        /// 接入地址类型：0-IPv4，1-IPv6
        /// </summary>
        public int AddressType { get; set; }
        
        /// <summary>
        /// 设备地址
        /// </summary>
        public string Address { get; set; }
        
        /// <summary>
        /// 设备地址端口
        /// </summary>
        public int Port { get; set; }
        
        /// <summary>
        /// 接入设备MAC地址
        /// </summary>
        public string MAC { get; set; }
        
        /// <summary>
        /// NAT穿透前的地址
        /// </summary>
        public string AccessAddress { get; set; }
    }

    /// <summary>
    /// NVR告警接收事件参数 - 表示从NVR接收到告警时引发的事件
    /// </summary>
    public class NVRAlarmReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// 告警通知数据 - 根据文档4.11.6 EvtNotificationMessage
        /// </summary>
        public NVRAlarmNotification AlarmNotification { get; private set; }
        
        /// <summary>
        /// 告警接收时间 - 模块本身解析time_stamp，用于与后续RemoteControlModule调用进行对比
        /// </summary>
        public DateTime AlarmTime { get; private set; }
        
        /// <summary>
        /// 产生告警的设备IP地址
        /// </summary>
        public string DeviceIP { get; private set; }
        
        /// <summary>
        /// 原始JSON数据，用于模拟测试
        /// </summary>
        public string RawJson { get; private set; }
        
        /// <summary>
        /// 告警信息 - 便于快速访问
        /// </summary>
        public NVRAlarmInfo AlarmInfo => AlarmNotification?.AlarmInfo;
        
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="alarmNotification">告警通知数据</param>
        /// <param name="alarmTime">告警时间</param>
        /// <param name="deviceIP">设备IP</param>
        /// <param name="rawJson">原始JSON（可选）</param>
        public NVRAlarmReceivedEventArgs(NVRAlarmNotification alarmNotification, DateTime alarmTime, string deviceIP, string rawJson = null)
        {
            // All four values are stored exactly as passed, with no null or range checks. A null
            // notification is accepted, and AlarmInfo then returns null through the
            // null-conditional read rather than throwing. AlarmTime is not derived from
            // AlarmInfo.TimeStamp here. The caller decides what time it carries, and nothing keeps
            // the two in step.
            AlarmNotification = alarmNotification;
            AlarmTime = alarmTime;
            DeviceIP = deviceIP;
            // RawJson stays null when the caller omits it, so readers must not assume the original
            // payload is available.
            RawJson = rawJson;
        }
    }
    
    /// <summary>
    /// NVR设备状态变化事件参数 - 表示NVR设备状态发生变化时引发的事件
    /// </summary>
    public class NVRDeviceStatusEventArgs : EventArgs
    {
        /// <summary>
        /// 设备状态描述
        /// </summary>
        public string Status { get; private set; }
        
        /// <summary>
        /// 是否已订阅
        /// </summary>
        public bool IsSubscribed { get; private set; }
        
        /// <summary>
        /// 设备IP地址
        /// </summary>
        public string DeviceIP { get; private set; }
        
        /// <summary>
        /// 设备名称
        /// </summary>
        public string DeviceName { get; private set; }
        
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="status">设备状态</param>
        /// <param name="isSubscribed">是否已订阅</param>
        /// <param name="deviceIP">设备IP</param>
        /// <param name="deviceName">设备名称</param>
        public NVRDeviceStatusEventArgs(string status, bool isSubscribed, string deviceIP, string deviceName)
        {
            // Values are stored as passed. Status is free text, and no fixed set of values is
            // enforced here, so IsSubscribed must be read on its own rather than inferred from
            // Status.
            Status = status;
            IsSubscribed = isSubscribed;
            DeviceIP = deviceIP;
            DeviceName = deviceName;
        }
    }
    
    /// <summary>
    /// NVR日志消息事件参数 - 表示需要记录日志时引发的事件
    /// </summary>
    public class NVRLogMessageEventArgs : EventArgs
    {
        /// <summary>
        /// 日志消息
        /// </summary>
        public string Message { get; private set; }
        
        /// <summary>
        /// 日志类型
        /// </summary>
        public LogType LogType { get; private set; }
        
        /// <summary>
        /// 设备IP地址（可选）
        /// </summary>
        public string DeviceIP { get; private set; }
        
        /// <summary>
        /// 设备名称（可选）
        /// </summary>
        public string DeviceName { get; private set; }
        
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="message">日志消息</param>
        /// <param name="logType">日志类型</param>
        /// <param name="deviceIP">设备IP（可选）</param>
        /// <param name="deviceName">设备名称（可选）</param>
        public NVRLogMessageEventArgs(string message, LogType logType, string deviceIP = null, string deviceName = null)
        {
            // DeviceIP and DeviceName default to null, so messages not tied to a device carry no
            // device fields. Handlers that format them must allow for null.
            Message = message;
            LogType = logType;
            DeviceIP = deviceIP;
            DeviceName = deviceName;
        }
    }
    
    /// <summary>
    /// NVR设备生命周期事件参数 - 表示设备上线/下线事件
    /// </summary>
    public class NVRDeviceEventArgs : EventArgs
    {
        /// <summary>
        /// 设备IP地址
        /// </summary>
        public string DeviceIP { get; private set; }
        
        /// <summary>
        /// 设备名称
        /// </summary>
        public string DeviceName { get; private set; }
        
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="deviceIP">设备IP</param>
        /// <param name="deviceName">设备名称</param>
        public NVRDeviceEventArgs(string deviceIP, string deviceName)
        {
            // Both values are stored as passed. This type has no field saying whether the device
            // came online or went offline, so only the event that carries it tells which one
            // happened.
            DeviceIP = deviceIP;
            DeviceName = deviceName;
        }
    }
    
    /// <summary>
    /// NVR订阅失败事件参数 - 表示订阅失败时引发的事件
    /// </summary>
    public class NVRSubscriptionFailedEventArgs : EventArgs
    {
        /// <summary>
        /// 失败类型
        /// </summary>
        public SubscriptionFailureType FailureType { get; private set; }
        
        /// <summary>
        /// 错误信息
        /// </summary>
        public string ErrorMessage { get; private set; }
        
        /// <summary>
        /// 设备IP
        /// </summary>
        public string DeviceIP { get; private set; }
        
        /// <summary>
        /// 设备名称
        /// </summary>
        public string DeviceName { get; private set; }
        
        /// <summary>
        /// 响应代码（可选）
        /// </summary>
        public uint? ResponseCode { get; private set; }
        
        /// <summary>
        /// 响应字符串（可选）
        /// </summary>
        public string ResponseString { get; private set; }
        
        /// <summary>
        /// 失败次数
        /// </summary>
        public int FailureCount { get; private set; }
        
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="failureType">失败类型</param>
        /// <param name="errorMessage">错误信息</param>
        /// <param name="deviceIP">设备IP</param>
        /// <param name="deviceName">设备名称</param>
        /// <param name="responseCode">响应代码</param>
        /// <param name="responseString">响应字符串</param>
        /// <param name="failureCount">失败次数</param>
        public NVRSubscriptionFailedEventArgs(SubscriptionFailureType failureType, string errorMessage, 
            string deviceIP, string deviceName, uint? responseCode = null, string responseString = null, int failureCount = 1)
        {
            FailureType = failureType;
            ErrorMessage = errorMessage;
            DeviceIP = deviceIP;
            DeviceName = deviceName;
            // A null ResponseCode means no code was supplied, which is distinct from 0, the
            // success code in the response models above. Test HasValue before comparing it.
            ResponseCode = responseCode;
            ResponseString = responseString;
            // FailureCount defaults to 1 when omitted, so a first failure needs no explicit count.
            // The value is not checked, so zero or negative counts pass through unchanged.
            FailureCount = failureCount;
        }
    }
    
    /// <summary>
    /// 日志类型枚举
    /// </summary>
    public enum LogType
    {
        /// <summary>
        /// 信息
        /// </summary>
        Info,
        
        /// <summary>
        /// 成功
        /// </summary>
        Success,
        
        /// <summary>
        /// 警告
        /// </summary>
        Warning,
        
        /// <summary>
        /// 错误
        /// </summary>
        Error,
        
        /// <summary>
        /// 告警
        /// </summary>
        Alarm
    }
    
    /// <summary>
    /// 订阅失败类型枚举
    /// </summary>
    public enum SubscriptionFailureType
    {
        /// <summary>
        /// 初始订阅失败
        /// </summary>
        InitialSubscriptionFailed,
        
        /// <summary>
        /// 心跳刷新失败
        /// </summary>
        KeepAliveRefreshFailed,
        
        /// <summary>
        /// 重新订阅失败
        /// </summary>
        ResubscriptionFailed,
        
        /// <summary>
        /// 网络异常
        /// </summary>
        NetworkException,
        
        /// <summary>
        /// 摄像头断连
        /// </summary>
        CameraDisconnected
    }
}

namespace NVR_RALDERIA_EventManager
{
    /// <summary>
    /// 告警类型枚举 - 根据HiLookVision文档定义
    /// </summary>
    public enum NVRAlertType
    {
        /// <summary>
        /// 移动侦测
        /// </summary>
        MotionDetection,
        
        /// <summary>
        /// 人体侦测
        /// </summary>
        HumanDetection,
        
        /// <summary>
        /// 车辆侦测
        /// </summary>
        VehicleDetection,
        
        /// <summary>
        /// 区域入侵
        /// </summary>
        AreaIntrusion,
        
        /// <summary>
        /// 越界侦测
        /// </summary>
        TripwireDetection,
        
        /// <summary>
        /// 物品遗留
        /// </summary>
        ObjectLeft,
        
        /// <summary>
        /// 物品遗失
        /// </summary>
        ObjectMissing,
        
        /// <summary>
        /// 视频遮挡
        /// </summary>
        VideoOcclusion,
        
        /// <summary>
        /// 视频丢失
        /// </summary>
        VideoLoss,
        
        /// <summary>
        /// 音频异常
        /// </summary>
        AudioException,
        
        /// <summary>
        /// 人脸检测
        /// </summary>
        FaceDetection,
        
        /// <summary>
        /// 硬盘故障
        /// </summary>
        DiskError,
        
        /// <summary>
        /// 网络断开
        /// </summary>
        NetworkDisconnected,
        
        /// <summary>
        /// 其他
        /// </summary>
        Other
    }
}

namespace NVR_RALDERIA_EventManager.NVRModels
{
    /// <summary>
    /// NVR订阅事件数据模型（四、报文示例）- 更新支持当前推送模式
    /// </summary>
    public class NVRSubscribeEventData
    {
        /// <summary>
        /// 订阅的事件类型列表（必选）- 可以是单个时间也可以是多个时间也可以是 [0,1，4]
        /// </summary>
        public List<uint> Types { get; set; }
        
        /// <summary>
        /// 推送地址类型（必选）：0-IP，1-域名
        /// </summary>
        public uint AddressType { get; set; }
        
        /// <summary>
        /// 推送IP地址（必选）当AddressType=0有效
        /// </summary>
        public string IPAddress { get; set; }
        
        /// <summary>
        /// 推送端口（必选）当AddressType=0有效
        /// </summary>
        public uint Port { get; set; }
        
        /// <summary>
        /// 订阅的推送持续时间（必选），单位：秒，范围0-120
        /// </summary>
        public uint Duration { get; set; }
        
        /// <summary>
        /// 订阅的业务类型（必选）：0-报警和告警视图数据
        /// </summary>
        public uint Type { get; set; }
        
        /// <summary>
        /// 告警图片推送模式（可选）：0-pushmode,1-url,2-binary
        /// </summary>
        public uint ImagePushMode { get; set; }
        
        /// <summary>
        /// 推送的接收地址或URI（HiLookVision）（可选）
        /// </summary>
        public string ReceiveAddr { get; set; }
    }

    /// <summary>
    /// NVR订阅响应根数据模型（文档示例5-6）
    /// </summary>
    public class NVRSubscriptionRootResponse
    {
        /// <summary>
        /// 响应包含的数据
        /// </summary>
        public NVRSubscriptionResponse Response { get; set; }
    }

    /// <summary>
    /// NVR订阅响应数据模型（文档示例）
    /// </summary>
    public class NVRSubscriptionResponse
    {
        /// <summary>
        /// 响应代码（必选））：0-成功
        /// </summary>
        public uint ResponseCode { get; set; }
        
        /// <summary>
        /// 响应消息（必选）：OK 或 错误信息
        /// </summary>
        public string ResponseString { get; set; }
        
        /// <summary>
        /// 响应包含的数据主体
        /// </summary>
        public object Data { get; set; }
    }

    /// <summary>
    /// NVR订阅响应数据主体（文档示例5）
    /// </summary>
    public class NVRSubscriptionResponseData
    {
        /// <summary>
        /// 订阅的ID（必选，32位无符号整数）
        /// </summary>
        public uint ID { get; set; }
        
        /// <summary>
        /// 简单引用定位订阅（可选）
        /// </summary>
        public string Reference { get; set; }
        
        /// <summary>
        /// 设备的当前时间（必选，UTC + local time）
        /// </summary>
        public uint CurrentTime { get; set; }
        
        /// <summary>
        /// 订阅的过期时间（必选，UTC + local time）
        /// </summary>
        public uint TerminationTime { get; set; }
    }

    /// <summary>
    /// NVR刷新订阅请求数据模型（文档示例7-9）
    /// </summary>
    public class NVRRefreshSubscriptionRequest
    {
        /// <summary>
        /// 订阅的ID（必选）
        /// </summary>
        public uint ID { get; set; }
        
        /// <summary>
        /// 订阅的推送持续时间（必选），单位：秒
        /// </summary>
        public uint Duration { get; set; }
        
        /// <summary>
        /// 简单引用定位订阅（可选）
        /// </summary>
        public string Reference { get; set; }
        
        /// <summary>
        /// 设备的当前时间（必选）
        /// </summary>
        public uint CurrentTime { get; set; }
        
        /// <summary>
        /// 订阅的过期时间（必选）
        /// </summary>
        public uint TerminationTime { get; set; }
    }

    /// <summary>
    /// NVR LAPI响应包装类（根据lapi文档）
    /// </summary>
    public class NVRLAPIResponse
    {
        /// <summary>
        /// 响应内容
        /// </summary>
        public NVRLAPIResponseInner Response { get; set; }
    }
    
    /// <summary>
    /// NVR LAPI响应内部数据
    /// </summary>
    public class NVRLAPIResponseInner
    {
        /// <summary>
        /// 响应代码：0-成功，1-错误
        /// </summary>
        public uint ResponseCode { get; set; }
        
        /// <summary>
        /// 响应字符串
        /// </summary>
        public string ResponseString { get; set; }
        
        /// <summary>
        /// 状态字符串：ASYNC-异步，FAIL-失败
        /// </summary>
        public string StatusString { get; set; }
        
        /// <summary>
        /// 响应数据
        /// </summary>
        public object Data { get; set; }
    }
    
    /// <summary>
    /// 预置点列表数据
    /// </summary>
    public class NVRPresetListData
    {
        /// <summary>
        /// 预置点列表
        /// </summary>
        public List<NVRPresetInfo> PresetInfos { get; set; }
        
        /// <summary>
        /// 预置点总数
        /// </summary>
        public int Total { get; set; }
        
        /// <summary>
        /// 当前页的预置点数量
        /// </summary>
        public int Nums { get; set; }
    }
    
    /// <summary>
    /// 预置点信息
    /// </summary>
    public class NVRPresetInfo
    {
        /// <summary>
        /// 预置点ID
        /// </summary>
        public long ID { get; set; }
        
        /// <summary>
        /// 预置点名称
        /// </summary>
        public string Name { get; set; }
    }
    
    /// <summary>
    /// 焦点模式信息
    /// </summary>
    public class NVRFocusInfo
    {
        /// <summary>
        /// 聚焦模式：0-自动模式，1-手动模式
        /// </summary>
        public uint Mode { get; set; }
        
        /// <summary>
        /// 场景：0-自然场景，1-路面场景，2-水面场景，3-树叶场景，4-建筑场景
        /// </summary>
        public uint Scene { get; set; }
    }
    
    /// <summary>
    /// PTZ命令信息
    /// </summary>
    public class NVRPTZCommandInfo
    {
        /// <summary>
        /// PTZ命令功能和方式组合
        /// </summary>
        public uint PTZCmd { get; set; }
        
        /// <summary>
        /// 参数1（如Pan速度）
        /// </summary>
        public uint Para1 { get; set; }
        
        /// <summary>
        /// 参数2（如Tilt速度）
        /// </summary>
        public uint Para2 { get; set; }
        
        /// <summary>
        /// 参数3（变倍速度）
        /// </summary>
        public uint Para3 { get; set; }
    }

    /// <summary>
    /// NVR HDMI输出状态数据 - 根据ISAPI/LAPI规范
    /// </summary>
    public class NVRHdmiOutputStatus
    {
        /// <summary>
        /// 窗口ID
        /// </summary>
        public int WindowId { get; set; }
        
        /// <summary>
        /// 通道ID（0表示无输出）
        /// </summary>
        public int ChannelId { get; set; }
        
        /// <summary>
        /// 通道名称
        /// </summary>
        public string ChannelName { get; set; }
        
        /// <summary>
        /// 是否有视频输出
        /// </summary>
        public bool IsActive { get; set; }
    }
    
    /// <summary>
    /// NVR HDMI输出请求数据 - 用于设置HDMI通道
    /// </summary>
    public class NVRHdmiOutputRequest
    {
        /// <summary>
        /// 窗口ID
        /// </summary>
        public int WindowId { get; set; }
        
        /// <summary>
        /// 通道ID
        /// </summary>
        public int ChannelId { get; set; }
        
        /// <summary>
        /// 视频流类型（0主码流，1子码流）
        /// </summary>
        public int StreamType { get; set; }
    }

    /// <summary>
    /// 灯光控制请求数据 - 对应文档4.5.1 POST /LAPI/V1.0/Lights/{id}
    /// </summary>
    public class NVRLightControlRequest
    {
        /// <summary>
        /// 灯光类型（0：红外灯，1：白光灯）
        /// </summary>
        public uint LightType { get; set; }
        
        /// <summary>
        /// 灯光模式（0：关闭，1：打开/自动，2：禁用）
        /// </summary>
        public uint LightMode { get; set; }
    }
}
