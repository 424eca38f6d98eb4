// Stand-in for the network video recorder (NVR), a device: runs NvrServer on a 127.0.0.x address
// and turns "alarm <AlarmType> <channelNumber>" lines on standard input into alarm pushes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace NvrStandIn
{
    public static class Program
    {
        private const string Usage =
            "usage: NvrStandIn --password <password> [--address 127.0.0.2] [--port 80] [--username admin] [--channels \"Gate,Yard:offline\"] [--qop auth]";

        public static int Main(string[] args)
        {
            var options = new Dictionary<string, string>
            {
                ["--address"] = "127.0.0.2",
                ["--port"] = "80",
                ["--username"] = "admin",
                ["--channels"] = "Camera 1,Camera 2"
            };
            for (int i = 0; i + 1 < args.Length; i += 2)
                options[args[i]] = args[i + 1];
            if (!options.TryGetValue("--password", out string password) || args.Length % 2 != 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            // A channel name ending in ":offline" is listed with Status 0.
            var channels = options["--channels"].Split(',').Select(name => name.Trim())
                .Select(name => name.EndsWith(":offline")
                    ? new NvrChannel(name.Substring(0, name.Length - ":offline".Length), false)
                    : new NvrChannel(name, true));

            using (var server = new NvrServer(options["--address"], int.Parse(options["--port"]), options["--username"], password, channels,
                options.GetValueOrDefault("--qop") == "auth"))
            {
                server.Start();
                Console.WriteLine($"NVR stand-in listening on http://{options["--address"]}:{options["--port"]}/ (type: alarm <AlarmType> <channelNumber>)");
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 3 && words[0] == "alarm" && int.TryParse(words[2], out int channel))
                        server.PushAlarm(words[1], channel);
                    else if (words.Length > 0)
                        Console.WriteLine("unknown input; type: alarm <AlarmType> <channelNumber>");
                }
                // Standard input closed (started in the background): keep serving until stopped.
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
