using System;

namespace NVR_RALDERIA_EventManager
{
    // ============================================================================
    // 数据类
    // ============================================================================

    /// <summary>
    /// NVR报警事件
    /// </summary>
    public class NVRAlertEvent
    {
        /// <summary>
        /// 事件ID
        /// </summary>

        public string EventId { get; set; }

        /// <summary>
        /// 报警类型
        /// </summary>
        public NVRAlertType AlertType { get; set; }

        /// <summary>
        /// 报警原始值
        /// </summary>
        public string AlertTypeRaw { get; set; }

        /// <summary>
        /// 报警时间戳
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// 通道ID
        /// </summary>
        public int ChannelId { get; set; }

        /// <summary>
        /// 通道名称
        /// </summary>
        public string ChannelName { get; set; }

        /// <summary>
        /// 报警消息
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// 严重程度（0-4）
        /// </summary>
        public int Severity { get; set; }

        /// <summary>
        /// 是否已确认
        /// </summary>
        public bool IsAcknowledged { get; set; }

        /// <summary>
        /// 附加信息
        /// </summary>
        public string AdditionalInfo { get; set; }

        public NVRAlertEvent()
        {
            // Each instance gets a unique EventId, and Timestamp starts at local time. Object
            // initializers can overwrite both after construction.
            EventId = Guid.NewGuid().ToString();
            Timestamp = DateTime.Now;
            IsAcknowledged = false;
        }

        public override string ToString()
        {
            // Seconds precision on a 24-hour clock. ':' in a custom format is the current
            // culture's time separator, so the text can vary by culture.
            return $"[{Timestamp:yyyy-MM-dd HH:mm:ss}] 通道{ChannelId}({ChannelName}): {AlertType} - {Message}";
        }
    }

    /// <summary>
    /// NVR频道信息类
    /// </summary>
    public class NVRChannelInfo
    {
        /// <summary>
        /// 频道ID
        /// </summary>
        public int ChannelId { get; set; }

        /// <summary>
        /// 频道名称
        /// </summary>
        public string ChannelName { get; set; }

        /// <summary>
        /// 是否在线
        /// </summary>
        public bool IsOnline { get; set; }

        /// <summary>
        /// 是否录像中
        /// </summary>
        public bool IsRecording { get; set; }

        /// <summary>
        /// 摄像头IP
        /// </summary>
        public string CameraIP { get; set; }

        /// <summary>
        /// 摄像头型号
        /// </summary>
        public string CameraModel { get; set; }

        /// <summary>
        /// 是否支持PTZ
        /// </summary>
        public bool SupportsPTZ { get; set; }

        /// <summary>
        /// 是否支持补光灯控制
        /// </summary>
        public bool SupportsLightControl { get; set; }

        /// <summary>
        /// 状态描述
        /// </summary>
        public string Status
        {
            get
            {
                // Order matters: offline takes priority, so an offline channel marked as recording
                // still reports offline.
                if (!IsOnline) return "离线";
                if (IsRecording) return "录像中";
                return "在线";
            }
        }

        public NVRChannelInfo()
        {
            ChannelId = 0;
            // ChannelName starts empty, but CameraIP and CameraModel are left null, so formatting
            // code must handle null for those two.
            ChannelName = "";
            IsOnline = false;
            IsRecording = false;
            SupportsPTZ = false;
            SupportsLightControl = false;
        }

        public override string ToString()
        {
            return $"通道{ChannelId}: {ChannelName} ({Status})";
        }
    }
}
