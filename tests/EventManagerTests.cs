using System.Collections.Generic;
using Xunit;

namespace Drivers.Tests
{
    [Collection("Listener port 8990")]
    public class EventManagerTests
    {
        [Fact]
        public void LoadingAndApplyingEmptyValuesGivesPerFieldErrors()
        {
            using (var driver = new LoadedDriver())
            {
                var errors = driver.Configure("", "", "", "");

                Assert.Equal("IP address is required", errors.ItemErrors["_Host_"]);
                Assert.Equal("Username is required", errors.ItemErrors["_Username_"]);
                Assert.Equal("Password is required", errors.ItemErrors["_Password_"]);
                Assert.False(errors.ItemErrors.ContainsKey("_Port_"));
            }
        }

        [Fact]
        public void AcknowledgeAllThroughDoCommandPushesStatusOk()
        {
            using (var driver = new LoadedDriver())
            {
                driver.Do("acknowledgeAll");

                Assert.Equal("#ok", driver.LastPush("deviceStatus"));
            }
        }
    }
}
