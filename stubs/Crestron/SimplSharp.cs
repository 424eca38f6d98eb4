// Stand-in for Crestron's SIMPL# library (Crestron.SimplSharp): the console, error log, lock and
// IP address that the drivers call, on plain .NET.
using System;
using System.Threading;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            Console.Out.WriteLine(message);
        }
    }

    public static class ErrorLog
    {
        public static void Error(string message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public class CCriticalSection
    {
        private readonly object _gate = new object();

        public void Enter()
        {
            Monitor.Enter(_gate);
        }

        public void Leave()
        {
            Monitor.Exit(_gate);
        }
    }

    public class IPAddress
    {
        private readonly System.Net.IPAddress _address;

        private IPAddress(System.Net.IPAddress address)
        {
            _address = address;
        }

        public static IPAddress Parse(string text)
        {
            return new IPAddress(System.Net.IPAddress.Parse(text));
        }

        public override string ToString()
        {
            return _address.ToString();
        }
    }
}

namespace Crestron.SimplSharp.Reflection
{
    // Makes the namespace that the drivers import resolvable; nothing in it is called.
    internal static class NamespaceMarker { }
}
