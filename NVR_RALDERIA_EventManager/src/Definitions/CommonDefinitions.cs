namespace NVR_RALDERIA_EventManager.Definitions
{
    /// <summary>
    /// Represents the power status of a device
    /// </summary>
    public enum DevicePowerState
    {
        /// <summary>
        /// Unknown is listed first, so it is the default (zero) value.
        /// </summary>
        Unknown,
        On,
        Off,
        Standby
    }

    /// <summary>
    /// Represents common command functions for driver-style APIs
    /// </summary>
    public enum CommandFunction
    {
        High,
        Medium,
        Low
    }
}
