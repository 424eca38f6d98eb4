using System.Linq;
using NVR_RALDERIA_EventManager.NVRServices;
using NvrStandIn;
using Xunit;

namespace Drivers.Tests
{
    /// <summary>NVRAlarmService's public calls, made directly, against the NVR stand-in.</summary>
    [Collection("Listener port 8990")]
    public class AlarmServiceTests
    {
        private const string Ip = "127.0.0.60";

        private static NVRAlarmService WithDevice(params string[] ips)
        {
            var service = new NVRAlarmService();
            foreach (var ip in ips)
                service.AddDevice(ip, StandIn.Password, null, null, "127.0.0.1", StandIn.Username);
            return service;
        }

        /// <summary>
        /// Returns the body of the newest accepted request to exactly that path. Last throws when
        /// nothing matches, which fails the test. The path is AbsolutePath, so it holds no query
        /// string.
        /// </summary>
        private static string LastBody(NvrServer nvr, string path)
        {
            return nvr.Requests.Last(r => r.Path == path).Body;
        }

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

        /// <summary>
        /// Devices get local ports in the order they are added, 8990 and then 8991, and each
        /// device's subscription POST names its own port.
        /// </summary>
        [Fact]
        public void SeveralDevicesGetTheirOwnListenerPortsAndSubscriptions()
        {
            using (var first = StandIn.Start("127.0.0.61"))
            using (var second = StandIn.Start("127.0.0.62"))
            using (var service = WithDevice("127.0.0.61", "127.0.0.62"))
            {
                Assert.Equal(2, service.DeviceCount);
                Assert.Equal(new[] { "127.0.0.61", "127.0.0.62" }, service.DeviceIPs);
                Assert.Equal(8990u, service.GetDevice("127.0.0.61").LocalPort);
                Assert.Equal(8991u, service.GetDevice("127.0.0.62").LocalPort);
                // Adding an address the service already holds returns the existing device, even
                // with another password, rather than a second device.
                Assert.Same(service.GetDevice("127.0.0.61"), service.AddDevice("127.0.0.61", "other"));

                Assert.Equal(2, service.SubscribeAllDevices());
                Assert.True(service.IsDeviceSubscribed("127.0.0.62"));
                Assert.Contains("\"Port\":8991", second.Requests.Single(r => r.Method == "POST").Body);
                Assert.Equal(2, service.UnsubscribeAllDevices());
                Assert.False(service.IsDeviceSubscribed("127.0.0.61"));
                Assert.Single(first.Requests, r => r.Method == "DELETE");

                Assert.True(service.RemoveDevice("127.0.0.61"));
                Assert.False(service.ContainsDevice("127.0.0.61"));
                // Once .61 is removed, 8990 is free again, and the next device gets it rather than
                // 8992.
                Assert.Equal(8990u, service.AddDevice("127.0.0.63", StandIn.Password).LocalPort);
                service.ClearAllDevices();
                Assert.Equal(0, service.DeviceCount);
            }
        }

        [Fact]
        public void CallsForADeviceNeverAddedFailWithoutARequest()
        {
            using (var nvr = StandIn.Start(Ip))
            using (var service = new NVRAlarmService())
            {
                Assert.False(service.SubscribeDevice(Ip));
                Assert.Equal(-1, service.UnsubscribeDevice(Ip));
                Assert.Null(service.QueryChannels(Ip));
                Assert.False(service.PTZStop(Ip, 0));
                Assert.False(service.HMICtrl(Ip, 1, 1));
                Assert.False(service.OutputChannelToHdmi(Ip, 1));
                Assert.False(service.WhiteLightOn(Ip, 0));
                Assert.Null(service.QueryPresets(Ip, 0));
                Assert.False(service.CheckFocusMode(Ip, 0));
                Assert.False(service.RemoveDevice(Ip));
                Assert.Empty(nvr.Requests);
            }
        }

        /// <summary>
        /// SetHdmiOutput(Ip, 2, 3) sends window 2 and channel 3, with StreamType 0.
        /// OutputChannelToHdmi(Ip, 4) goes to window 1, as its request path is HDMI/1.
        /// </summary>
        [Fact]
        public void HdmiOutputSendsTheWindowAndChannel()
        {
            using (var nvr = StandIn.Start(Ip))
            using (var service = WithDevice(Ip))
            {
                Assert.True(service.SetHdmiOutput(Ip, 2, 3));
                Assert.Equal("{\"WindowId\":2,\"ChannelId\":3,\"StreamType\":0}", LastBody(nvr, "/LAPI/V1.0/System/HDMI/2/Output"));

                Assert.True(service.OutputChannelToHdmi(Ip, 4));
                Assert.Contains("\"ChannelId\":4", LastBody(nvr, "/LAPI/V1.0/System/HDMI/1/Output"));
            }
        }

        /// <summary>
        /// LightType picks the lamp, 1 for white and 0 for infrared. LightMode is 1 for on and 0
        /// for off. Channel 1 is sent to Channels/2.
        /// </summary>
        [Fact]
        public void SupplementLightsSendTheirTypeAndMode()
        {
            using (var nvr = StandIn.Start(Ip))
            using (var service = WithDevice(Ip))
            {
                const string path = "/LAPI/V1.0/Channels/2/SupplementLight";
                Assert.True(service.WhiteLightOn(Ip, 1));
                Assert.Equal("{\"LightType\":1,\"LightMode\":1}", LastBody(nvr, path));
                Assert.True(service.WhiteLightOff(Ip, 1));
                Assert.Equal("{\"LightType\":1,\"LightMode\":0}", LastBody(nvr, path));
                Assert.True(service.InfraredLightOn(Ip, 1));
                Assert.Equal("{\"LightType\":0,\"LightMode\":1}", LastBody(nvr, path));
                Assert.True(service.InfraredLightOff(Ip, 1));
                Assert.Equal("{\"LightType\":0,\"LightMode\":0}", LastBody(nvr, path));
            }
        }

        [Fact]
        public void PresetsAreListedAndOnlyAKnownOneIsReached()
        {
            using (StandIn.Start(Ip))
            using (var service = WithDevice(Ip))
            {
                var presets = service.QueryPresets(Ip, 0);
                Assert.Equal(3, presets.Nums);
                Assert.Equal(new long[] { 1, 2, 3 }, presets.PresetInfos.Select(p => p.ID));

                Assert.True(service.GotoPreset(Ip, 0, 2));
                Assert.False(service.GotoPreset(Ip, 0, 9));
            }
        }

        [Fact]
        public void FocusModeFollowsWhatWasSet()
        {
            using (StandIn.Start(Ip))
            using (var service = WithDevice(Ip))
            {
                Assert.True(service.SetFocusInfo(Ip, 0, 1, 2));
                Assert.False(service.CheckFocusMode(Ip, 0));
                Assert.True(service.SetFocusInfo(Ip, 0, 0, 2));
                Assert.True(service.CheckFocusMode(Ip, 0));
            }
        }

        /// <summary>
        /// ZoomIn with 3 is sent as PTZCmd 770, with Para1 and Para2 both 3 and Para3 0. PTZStop
        /// sends PTZCmd 1025. Channel 2 goes to Channels/3.
        /// </summary>
        [Fact]
        public void PtzControlAndStopSendTheirCommandCodes()
        {
            using (var nvr = StandIn.Start(Ip))
            using (var service = WithDevice(Ip))
            {
                const string path = "/LAPI/V1.0/Channels/3/PTZ/PTZCtrl";
                Assert.True(service.PTZControl(Ip, 2, NVRAlarmService.PTZCommand.ZoomIn, 3));
                Assert.Equal("{\"PTZCmd\":770,\"Para1\":3,\"Para2\":3,\"Para3\":0}", LastBody(nvr, path));
                Assert.True(service.PTZStop(Ip, 2));
                Assert.Contains("\"PTZCmd\":1025", LastBody(nvr, path));
            }
        }

        [Fact]
        public void RefreshSucceedsOnALiveSubscriptionAndFailsOnAForgottenOne()
        {
            using (var service = WithDevice(Ip))
            {
                var device = service.GetDevice(Ip);
                using (StandIn.Start(Ip))
                {
                    Assert.True(service.SubscribeDevice(Ip));
                    uint firstEnd = device.TerminationTime;
                    device.SubscriptionDuration = 7200;

                    Assert.True(device.RefreshSubscription());
                    Assert.True(device.TerminationTime >= firstEnd + 3600);
                }
                using (StandIn.Start(Ip))
                {
                    Assert.False(device.RefreshSubscription());
                    Assert.False(device.IsSubscribed);
                }
            }
        }

        /// <summary>
        /// Only a round trip is checked: the encrypted text differs from the input and decrypts
        /// back to it. The form of the encrypted text is not pinned.
        /// </summary>
        [Fact]
        public void AnEncryptedPasswordDecryptsBack()
        {
            string encrypted = NVRAlarmService.EncryptPassword("Secret123");

            Assert.NotEqual("Secret123", encrypted);
            Assert.Equal("Secret123", NVRAlarmService.DecryptPassword(encrypted));
        }
    }
}
