using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NvrStandIn;
using Xunit;

namespace Drivers.Tests
{
    /// <summary>Driver 001 from its start (EntryPoint, then the controller) against the NVR stand-in.</summary>
    [Collection("Listener port 8990")]
    public class EventManagerTests
    {
        private static LoadedDriver Configured(string address)
        {
            var driver = new LoadedDriver();
            Assert.Null(driver.Configure(address, "80", StandIn.Username, StandIn.Password));
            return driver;
        }

        /// <summary>
        /// Counts recorded requests by HTTP method and path suffix. The suffix lets tests skip the
        /// /LAPI/V1.0 prefix: "/System/Event/Subscription" matches the subscribe POST, while the
        /// DELETE of ".../Subscription/1" needs its own suffix.
        /// </summary>
        private static int Count(NvrServer nvr, string method, string pathEnd)
        {
            return nvr.Requests.Count(r => r.Method == method && r.Path.EndsWith(pathEnd));
        }

        /// <summary>
        /// Blocks until at least count onAlertReceived events carrying alarmType have been raised,
        /// or throws TimeoutException after the default five seconds. Counting, rather than
        /// checking existence, lets a test wait for its 21st alarm after the earlier ones.
        /// </summary>
        private static void WaitForAlert(LoadedDriver driver, string alarmType, int count = 1)
        {
            LoadedDriver.WaitUntil(() => driver.Events.Count(e => e.Id == "onAlertReceived" && e.Value.ToString() == alarmType) >= count);
        }

        [Fact]
        public void LoadingAndApplyingEmptyValuesGivesPerFieldErrors()
        {
            using (var driver = new LoadedDriver())
            {
                // With all four fields empty, host, username and password each get a message keyed
                // by the field id, while an empty port produces no item error at all.
                var errors = driver.Configure("", "", "", "");

                Assert.Equal("IP address is required", errors.ItemErrors["_Host_"]);
                Assert.Equal("Username is required", errors.ItemErrors["_Username_"]);
                Assert.Equal("Password is required", errors.ItemErrors["_Password_"]);
                Assert.False(errors.ItemErrors.ContainsKey("_Port_"));
            }
        }

        [Fact]
        public void ConfiguringSubscribesAndListsChannels()
        {
            using (var nvr = StandIn.Start("127.0.0.31"))
            using (var driver = Configured("127.0.0.31"))
            {
                Assert.Equal(1, Count(nvr, "POST", "/System/Event/Subscription"));
                Assert.Equal(1, Count(nvr, "GET", "/ChannelDetailInfos"));
                Assert.Equal("3", driver.LastPush("channelCount"));
                Assert.Equal("3 ch  Online 2", driver.Get("channelSummary"));
                Assert.Equal("D3 Garage [Offline]", driver.Get("channelList3Name"));
                Assert.Equal("True", driver.LastPush("alertsEnabled"));

                // A recorder whose digest challenge offers qop=auth is logged in to as well.
                using (var qopNvr = StandIn.Start("127.0.0.44", qop: true))
                {
                    // Reconfiguring the same driver against a second address must subscribe there
                    // exactly once.
                    Assert.Null(driver.Configure("127.0.0.44", "80", StandIn.Username, StandIn.Password));
                    Assert.Equal(1, Count(qopNvr, "POST", "/System/Event/Subscription"));
                }
            }
        }

        [Fact]
        public void EachFailingStageGivesItsMessage()
        {
            using (StandIn.Start("127.0.0.32"))
            using (var driver = new LoadedDriver())
            {
                // One failure per stage. An octet of 300 fails the format check as an item error.
                // Port 81 has nothing listening, and a wrong password is rejected at login; both
                // come back as general errors.
                Assert.Equal("Invalid IP address format", driver.Configure("127.0.0.300", "80", "admin", "x").ItemErrors["_Host_"]);
                Assert.Equal("Port 81 is unreachable", driver.Configure("127.0.0.32", "81", StandIn.Username, StandIn.Password).GeneralError);
                Assert.Equal("Authentication failed. Please check username and password.",
                    driver.Configure("127.0.0.32", "80", StandIn.Username, "wrong").GeneralError);
            }
        }

        [Fact]
        public void AnAlarmOnBecomesAnAlertAndAnAlarmOffIsIgnored()
        {
            using (var nvr = StandIn.Start("127.0.0.33"))
            using (var driver = Configured("127.0.0.33"))
            {
                nvr.PushAlarm("MotionAlarmOn", 1);
                WaitForAlert(driver, "MotionAlarmOn");

                Assert.StartsWith("D1 MotionDetection · ", driver.Get("alert1Type"));
                Assert.Equal("Channel1", driver.Get("alert1Channel"));
                Assert.Equal("Total 1 alerts  Unacknowledged 1", driver.LastPush("alertSummary"));
                Assert.Equal("#warning", driver.LastPush("deviceStatus"));
                Assert.Equal("#icAlert", driver.LastPush("dynamicIcon"));
                // An alarm on recorder channel 1 is reported through onAlertChannel0, one below
                // the recorder's channel number, and onAlertChannel1 must stay silent.
                Assert.Contains(driver.Events, e => e.Id == "onAlertChannel0" && e.Value.ToString() == "MotionAlarmOn");
                Assert.DoesNotContain(driver.Events, e => e.Id == "onAlertChannel1" && e.Value.ToString() == "MotionAlarmOn");

                nvr.PushAlarm("MotionAlarmOff", 1);
                // The off alarm should produce nothing, so there is no event to wait for; a fixed
                // one-second sleep lets it arrive before checking that the count stayed at 1.
                Thread.Sleep(1000);
                Assert.Equal("1", driver.Get("totalAlertCount"));
                Assert.DoesNotContain(driver.Events, e => e.Value.ToString() == "MotionAlarmOff");
            }
        }

        [Fact]
        public void TheAlertListPagesTwentyAtATime()
        {
            using (var nvr = StandIn.Start("127.0.0.34"))
            using (var driver = Configured("127.0.0.34"))
            {
                // 21 alarms are one more than the 20-row page, so the list spans two pages and
                // page 2 holds a single alert, leaving row 20 hidden there.
                for (int i = 0; i < 21; i++)
                    nvr.PushAlarm("MotionAlarmOn", 1);
                WaitForAlert(driver, "MotionAlarmOn", 21);

                Assert.StartsWith("Page 1 of 2 pages", driver.Get("alertsPageIndicator"));
                Assert.Equal("True", driver.Get("showAlertsPagination"));
                Assert.Equal("True", driver.Get("alertList20Visible"));
                driver.Do("alertsListNextPage");
                Assert.StartsWith("Page 2 of 2 pages", driver.LastPush("alertsPageIndicator"));
                Assert.Equal("True", driver.LastPush("hasPrevAlertsPage"));
                Assert.Equal("False", driver.LastPush("hasNextAlertsPage"));
                Assert.Equal("False", driver.Get("alertList20Visible"));
                // All alerts are dated today, so yesterday's list is empty; returning to today
                // resets paging to page 1.
                driver.Do("selectAlertsDateYesterday");
                Assert.Equal("True", driver.LastPush("alertsListEmpty"));
                Assert.Equal("False", driver.LastPush("alertList1Visible"));
                driver.Do("selectAlertsDateToday");
                Assert.StartsWith("Page 1 of 2 pages", driver.LastPush("alertsPageIndicator"));
            }
        }

        [Fact]
        public void AcknowledgingOneAlertSelectsItsChannelThenAllGivesStatusOk()
        {
            using (var nvr = StandIn.Start("127.0.0.35"))
            using (var driver = Configured("127.0.0.35"))
            {
                // Two alerts on different channels. alert1 turns out to be the later channel 2
                // alarm (Yard), so the newest alert is listed first.
                nvr.PushAlarm("MotionAlarmOn", 1);
                WaitForAlert(driver, "MotionAlarmOn");
                nvr.PushAlarm("HumanAlarmOn", 2);
                WaitForAlert(driver, "HumanAlarmOn");

                // Selecting an alert acknowledges it and selects its channel. One of two still
                // unacknowledged keeps the status at #warning; only when none remain does it
                // become #ok.
                driver.Do("selectAlert1");
                Assert.EndsWith("[Acknowledged]", driver.LastPush("alert1Type"));
                Assert.Equal("Yard", driver.LastPush("selectedChannelName"));
                Assert.Equal("1", driver.LastPush("unacknowledgedCount"));
                Assert.Equal("#warning", driver.LastPush("deviceStatus"));

                driver.Do("acknowledgeAll");
                Assert.Equal("0", driver.LastPush("unacknowledgedCount"));
                Assert.Equal("#ok", driver.LastPush("deviceStatus"));
                Assert.Equal("#icDvr", driver.LastPush("dynamicIcon"));
            }
        }

        [Fact]
        public void TurningAlertsOffAndOnEndsAndRenewsTheSubscription()
        {
            using (var nvr = StandIn.Start("127.0.0.36"))
            using (var driver = Configured("127.0.0.36"))
            {
                // Turning alerts off through the property setter must DELETE subscription 1 on the
                // recorder; turning them back on POSTs a second subscription.
                driver.Controller.RunCommand("extension:setPropertyValue", "alertsEnabled", "0");
                Assert.Equal(1, Count(nvr, "DELETE", "/System/Event/Subscription/1"));
                Assert.Equal("False", driver.Get("alertsEnabled"));

                driver.Controller.RunCommand("extension:setPropertyValue", "alertsEnabled", "1");
                Assert.Equal(2, Count(nvr, "POST", "/System/Event/Subscription"));
                Assert.Equal("True", driver.LastPush("alertsEnabled"));
            }
        }

        [Fact]
        public void SelectingAChannelSetsItsNameAndStatus()
        {
            using (StandIn.Start("127.0.0.37"))
            using (var driver = Configured("127.0.0.37"))
            {
                // Both selectChannelN and selectChannelListN select recorder channel N; channel 3
                // is the offline Garage.
                driver.Do("selectChannel2");
                Assert.Equal("Yard", driver.LastPush("selectedChannelName"));

                driver.Do("selectChannelList3");
                Assert.Equal("Garage", driver.LastPush("selectedChannelName"));
                Assert.Equal("Offline", driver.LastPush("selectedChannelStatus"));
            }
        }

        [Fact]
        public void APtzCommandMovesThenStopsTheSelectedChannel()
        {
            using (var nvr = StandIn.Start("127.0.0.38"))
            using (var driver = Configured("127.0.0.38"))
            {
                // The PTZ command goes to the selected channel: two requests to channel 2's
                // PTZCtrl, the move command first and a different stop command second.
                driver.Do("selectChannel2");
                driver.Do("tiltUp");

                var ptz = nvr.Requests.Where(r => r.Path.EndsWith("/PTZ/PTZCtrl")).ToList();
                Assert.Equal(2, ptz.Count);
                Assert.All(ptz, r => Assert.Equal("/LAPI/V1.0/Channels/2/PTZ/PTZCtrl", r.Path));
                Assert.Contains("\"PTZCmd\":1028", ptz[0].Body);
                Assert.Contains("\"PTZCmd\":1025", ptz[1].Body);
            }
        }

        [Fact]
        public void AMenuKeyIsPressedThenReleased()
        {
            using (var nvr = StandIn.Start("127.0.0.39"))
            using (var driver = Configured("127.0.0.39"))
            {
                // One menu key gives two HMI requests for the same button, first with Status 1 and
                // then with Status 2.
                driver.Do("hmiOk");

                var keys = nvr.Requests.Where(r => r.Path == "/LAPI/V1.0/System/Private/HMI/Ctrl").Select(r => r.Body);
                Assert.Equal(new[] { "{\"Button\":5,\"Status\":1}", "{\"Button\":5,\"Status\":2}" }, keys);
            }
        }

        [Fact]
        public void ClearingEndsTheSubscriptionAndStopsSending()
        {
            using (var nvr = StandIn.Start("127.0.0.40"))
            using (var driver = Configured("127.0.0.40"))
            {
                // ClearConfiguration returns null on success and must unsubscribe. Afterwards
                // commands send nothing, so the request count taken before hmiUp must not change.
                Assert.Null(driver.Controller.ClearConfiguration());
                Assert.Equal(1, Count(nvr, "DELETE", "/System/Event/Subscription/1"));

                int requests = nvr.Requests.Count;
                driver.Do("hmiUp");
                Assert.Equal(requests, nvr.Requests.Count);
            }
        }

        [Fact]
        public void DisposingUnsubscribesAndFreesTheListenerPort()
        {
            using (var nvr = StandIn.Start("127.0.0.41"))
            {
                // Disposing without clearing must still unsubscribe. Starting a TcpListener on
                // loopback port 8990 throws SocketException if the driver's listener still holds
                // the port.
                Configured("127.0.0.41").Dispose();

                Assert.Equal(1, Count(nvr, "DELETE", "/System/Event/Subscription/1"));
                var listener = new TcpListener(IPAddress.Loopback, 8990);
                listener.Start();
                listener.Stop();
            }
        }

        [Fact]
        public void TheSimulatorRaisesItsFirstAlertAboutFiveSecondsAfterConfiguring()
        {
            using (StandIn.Start("127.0.0.42"))
            {
                // The clock starts before configuring, so the 4.5 to 8 second window covers
                // configuration plus the simulator's delay before its first alert.
                var clock = Stopwatch.StartNew();
                using (var driver = Configured("127.0.0.42"))
                {
                    LoadedDriver.WaitUntil(() => driver.Events.Any(e => e.Id == "onAlertReceived"), 10000);

                    Assert.InRange(clock.Elapsed.TotalSeconds, 4.5, 8);
                    // The simulator raises two MotionDetection alerts, reported on onAlertChannel0
                    // and then onAlertChannel1, and alert1 is the later one from D2.
                    LoadedDriver.WaitUntil(() => driver.Events.Count(e => e.Id.StartsWith("onAlertChannel")) >= 2);
                    Assert.Equal(2, driver.Events.Count(e => e.Id == "onAlertReceived" && e.Value.ToString() == "MotionDetection"));
                    Assert.Equal(new[] { "onAlertChannel0", "onAlertChannel1" },
                        driver.Events.Where(e => e.Id.StartsWith("onAlertChannel")).Take(2).Select(e => e.Id));
                    Assert.StartsWith("D2 ", driver.Get("alert1Type"));
                }
            }
        }

        [Fact]
        public void TheMonitorsFirstCheckPrunesAlertsOlderThanFiveDays()
        {
            using (StandIn.Start("127.0.0.43"))
            {
                var clock = Stopwatch.StartNew();
                using (var driver = Configured("127.0.0.43"))
                {
                    // The recorder pushes an alarm stamped six days ago.
                    var sixDaysAgo = DateTimeOffset.Now.AddDays(-6);
                    string json = "{\"AlarmInfo\":{\"AlarmType\":\"MotionAlarmOn\",\"TimeStamp\":" + sixDaysAgo.ToUnixTimeSeconds()
                        + ",\"AlarmSrcID\":1,\"AlarmSrcName\":\"Channel1\"}}";
                    using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(1) })
                    {
                        var answer = http.PostAsync("http://127.0.0.1:8990/LAPI/V1.0/System/Event/Notification/Alarm", new StringContent(json, Encoding.UTF8)).Result;
                        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
                    }
                    WaitForAlert(driver, "MotionAlarmOn");
                    // Stepping back six days from today brings the old alert's date into the
                    // twenty visible rows.
                    for (int day = 0; day < 6; day++)
                        driver.Do("selectAlertsDatePrevDay");
                    string oldDay = sixDaysAgo.ToString("yyyy-MM-dd");
                    Func<bool> oldAlertListed = () => Enumerable.Range(1, 20).Any(i => driver.Get("alertList" + i + "Time").StartsWith(oldDay));
                    Assert.True(oldAlertListed());

                    // The alert must vanish from the list within 40 seconds, and not before 29
                    // seconds from the clock's start, so removal comes from the monitor's first
                    // periodic check rather than from arrival.
                    LoadedDriver.WaitUntil(() => !oldAlertListed(), 40000);

                    Assert.True(clock.Elapsed.TotalSeconds > 29);
                }
            }
        }
    }
}
