using Crestron.SimplSharp;// For Console Print Line

namespace MivoVel.Driver
{
    /// <summary>
    /// Writes tagged lines to the control system console, for example "[MivoVel][WARN] text".
    /// </summary>
    internal static class LogHelper
    {
        private const string Prefix = "[MivoVel]";
        
        public static void Info(string message)
        {
            CrestronConsole.PrintLine($"{Prefix}[INFO] {message}");
        }

        public static void Warn(string message)
        {
            CrestronConsole.PrintLine($"{Prefix}[WARN] {message}");
        }

        public static void Error(string message)
        {
            CrestronConsole.PrintLine($"{Prefix}[ERROR] {message}");
        }
    }
}
