namespace NVR_RALDERIA_EventManager
{
    /// <summary>
    /// 验证结果类
    /// </summary>
    public class ValidationResult
    {
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// 错误消息（如果失败）
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// 响应时间（毫秒）
        /// </summary>
        public long PingTime { get; set; }
    }
}
