using System.Linq;
using Crestron.SimplSharp;
using NvrStandIn;
using Xunit;

namespace Drivers.Tests
{
    /// <summary>Driver 002 driven as its host example drives it, against the NVR stand-in.</summary>
    public class MivoVelTests
    {
        private const int Port = 8080;

        /// <summary>
        /// Sets credentials before Initialize and connects. A failed login leaves Connected and
        /// IsAuthenticated false rather than throwing, so callers check those flags.
        /// </summary>
        private static MivoVel.MivoVel Connected(string address, string password)
        {
            var cableBox = new MivoVel.MivoVel();
            cableBox.OverrideUsername(StandIn.Username);
            cableBox.OverridePassword(password);
            cableBox.Initialize(IPAddress.Parse(address), Port);
            cableBox.Connect();
            return cableBox;
        }

        private static string[] Paths(NvrServer nvr)
        {
            return nvr.Requests.Select(r => r.Path).ToArray();
        }

        [Fact]
        public void ConnectingLogsIn()
        {
            using (var nvr = StandIn.Start("127.0.0.51", Port))
            {
                var cableBox = Connected("127.0.0.51", StandIn.Password);

                Assert.True(cableBox.Connected);
                Assert.True(cableBox.IsAuthenticated);
                // Connecting sends the login request and nothing else.
                Assert.Equal(new[] { "/LAPI/V1.0/System/Security/Login" }, Paths(nvr));
            }
            // A recorder whose digest challenge offers qop=auth and an opaque value.
            using (StandIn.Start("127.0.0.57", Port, qop: true))
            {
                Assert.True(Connected("127.0.0.57", StandIn.Password).IsAuthenticated);
            }
        }

        [Fact]
        public void AWrongPasswordLeavesItUnauthenticated()
        {
            using (StandIn.Start("127.0.0.52", Port))
            {
                var cableBox = Connected("127.0.0.52", "wrong");

                Assert.False(cableBox.Connected);
                Assert.False(cableBox.IsAuthenticated);
            }
        }

        [Fact]
        public void AKeyIsPressedThenReleasedAndAnUnknownKeySendsNothing()
        {
            using (var nvr = StandIn.Start("127.0.0.53", Port))
            {
                var cableBox = Connected("127.0.0.53", StandIn.Password);
                // Escape is sent as one HMI button, press then release; Menu produces no request
                // at all, so only two bodies are recorded.
                cableBox.PressKey("Escape");
                cableBox.PressKey("Menu");

                var keys = nvr.Requests.Where(r => r.Path == "/LAPI/V1.0/System/Private/HMI/Ctrl").Select(r => r.Body);
                Assert.Equal(new[] { "{\"Button\":6,\"Status\":1}", "{\"Button\":6,\"Status\":2}" }, keys);
            }
        }

        [Fact]
        public void CredentialsGivenAfterInitializeReachTheTransport()
        {
            using (StandIn.Start("127.0.0.54", Port))
            {
                // Credentials overridden after Initialize must still be used by Connect.
                var cableBox = new MivoVel.MivoVel();
                cableBox.Initialize(IPAddress.Parse("127.0.0.54"), Port);
                cableBox.OverrideUsername(StandIn.Username);
                cableBox.OverridePassword(StandIn.Password);
                cableBox.Connect();

                Assert.True(cableBox.IsAuthenticated);
            }
        }

        [Fact]
        public void EmptyCredentialsAreIgnored()
        {
            using (StandIn.Start("127.0.0.55", Port))
            {
                var cableBox = new MivoVel.MivoVel();
                cableBox.OverrideUsername(StandIn.Username);
                cableBox.OverridePassword(StandIn.Password);
                cableBox.Initialize(IPAddress.Parse("127.0.0.55"), Port);
                // Empty strings are ignored, so the earlier username and password are kept and
                // still log in.
                cableBox.OverrideUsername("");
                cableBox.OverridePassword("");
                cableBox.Connect();

                Assert.Equal(StandIn.Username, cableBox.GetUsername());
                Assert.True(cableBox.IsAuthenticated);
            }
        }

        [Fact]
        public void AfterDisconnectingTheNextKeyLogsInFirst()
        {
            using (var nvr = StandIn.Start("127.0.0.56", Port))
            {
                var cableBox = Connected("127.0.0.56", StandIn.Password);
                // Disconnect clears both flags. The next PressKey logs in again before its press
                // and release, so a second login path precedes the two HMI requests.
                cableBox.Disconnect();

                Assert.False(cableBox.Connected);
                Assert.False(cableBox.IsAuthenticated);

                cableBox.PressKey("Up");
                Assert.Equal(new[]
                {
                    "/LAPI/V1.0/System/Security/Login",
                    "/LAPI/V1.0/System/Security/Login",
                    "/LAPI/V1.0/System/Private/HMI/Ctrl",
                    "/LAPI/V1.0/System/Private/HMI/Ctrl"
                }, Paths(nvr));
            }
        }
    }
}
