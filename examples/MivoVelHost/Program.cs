// Host example for driver 002: does the control system's part (create, credentials, initialize,
// connect, press keys) and no more.
using System;
using Crestron.SimplSharp;

namespace MivoVelHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Any argument count other than four prints the usage line and exits with code 2, so 0
            // is kept for a normal run.
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: MivoVelHost <host> <port> <username> <password>");
                return 2;
            }

            var cableBox = new MivoVel.MivoVel();
            // The credentials are handed over before Initialize and Connect, so they are in place
            // when the connection is made.
            cableBox.OverrideUsername(args[2]);
            cableBox.OverridePassword(args[3]);
            // A host that is not an IP address literal, or a port that is not an integer, makes
            // these Parse calls throw before any connection is tried.
            cableBox.Initialize(IPAddress.Parse(args[0]), int.Parse(args[1]));
            cableBox.Connect();
            Console.WriteLine($"Connected: {cableBox.Connected}, IsAuthenticated: {cableBox.IsAuthenticated}");

            Console.WriteLine("type a key (Up, Down, Left, Right, Enter, Escape), disconnect or quit");
            string line;
            // The loop ends at end of input, when ReadLine gives null, or on quit. Blank lines are
            // skipped, and any other text is trimmed and sent as a key name.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                if (line.Trim() == "disconnect")
                {
                    cableBox.Disconnect();
                    Console.WriteLine($"Connected: {cableBox.Connected}, IsAuthenticated: {cableBox.IsAuthenticated}");
                }
                else if (line.Trim().Length > 0)
                {
                    cableBox.PressKey(line.Trim());
                }
            }
            cableBox.Dispose();
            return 0;
        }
    }
}
