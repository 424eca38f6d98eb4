using NvrStandIn;

namespace Drivers.Tests
{
    internal static class StandIn
    {
        public const string Username = "admin";
        public const string Password = "Secret123";

        /// <summary>
        /// Starts the NVR stand-in in-process with two online channels and one offline; qop makes
        /// its digest challenge offer qop=auth with an opaque value.
        /// </summary>
        public static NvrServer Start(string address, int port = 80, bool qop = false)
        {
            var server = new NvrServer(address, port, Username, Password, new[]
            {
                new NvrChannel("Gate", true),
                new NvrChannel("Yard", true),
                new NvrChannel("Garage", false)
            }, qop);
            server.Start();
            return server;
        }
    }
}
