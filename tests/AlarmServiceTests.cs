using NVR_RALDERIA_EventManager.NVRServices;
using Xunit;

namespace Drivers.Tests
{
    [Collection("Listener port 8990")]
    public class AlarmServiceTests
    {
        [Fact]
        public void ValidateDeviceLogsInAndRefusesAWrongPassword()
        {
            using (StandIn.Start("127.0.0.21"))
            using (var service = new NVRAlarmService())
            {
                Assert.True(service.ValidateDevice("127.0.0.21", StandIn.Password, out string error, StandIn.Username));
                Assert.Null(error);

                Assert.False(service.ValidateDevice("127.0.0.21", "wrong", out error, StandIn.Username));
                Assert.Contains("401", error);
            }
        }
    }
}
