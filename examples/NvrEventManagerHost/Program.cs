// Host example for driver 001: does the control system's part (load, configure, run commands,
// read properties, print events) and no more.
using System;
using System.Collections.Generic;
using System.IO;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace NvrEventManagerHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The four arguments map in order onto the _Host_, _Port_, _Username_ and _Password_
            // configuration items.
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: NvrEventManagerHost <host> <port> <username> <password>");
                return 2;
            }

            // DriverData is looked for beside the running program, whatever the current directory
            // is.
            var creationArgs = new DriverControllerCreationArgs(Path.Combine(AppContext.BaseDirectory, "DriverData"));
            // The cast gives access to configuration, commands and property reads. An entry point
            // returning any other DriverController type makes it throw InvalidCastException.
            var controller = (DispatchingDeviceController)new EntryPoint().CreateDriverControllerInstance(creationArgs);
            // Subscribing before ApplyConfiguration means events raised while the driver is being
            // configured are printed too.
            controller.EventRaised += e => Console.WriteLine($"event {e.Id}: {e.Value}");

            PrintResult(controller.ApplyConfiguration(new Dictionary<string, string>
            {
                ["_Host_"] = args[0],
                ["_Port_"] = args[1],
                ["_Username_"] = args[2],
                ["_Password_"] = args[3]
            }), "driver configured");

            Console.WriteLine("type a command id, set <property> <value>, get <property>, clear or quit");
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // At most three pieces are split off, so a set value may hold spaces. For example,
                // "set name Living Room" gives set, name and "Living Room".
                var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                try
                {
                    // A get or set with the wrong word count falls through to extension:doCommand
                    // with get or set as the command id. Words after the first are dropped on that
                    // path.
                    if (words[0] == "clear")
                        PrintResult(controller.ClearConfiguration(), "configuration cleared");
                    else if (words[0] == "get" && words.Length == 2)
                        Console.WriteLine($"{words[1]} = {controller.GetPropertyValue(words[1])}");
                    else if (words[0] == "set" && words.Length == 3)
                        controller.RunCommand("extension:setPropertyValue", words[1], words[2]);
                    else
                        controller.RunCommand("extension:doCommand", words[0]);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.Message);
                }
            }
            controller.Dispose();
            return 0;
        }

        /// <summary>
        /// A null errors object means success. Otherwise each item error is printed with its id,
        /// then the general message; a null message prints as a bare "error: ".
        /// </summary>
        private static void PrintResult(ConfigurationItemErrors errors, string success)
        {
            if (errors == null)
            {
                Console.WriteLine(success);
                return;
            }
            foreach (var error in errors.ItemErrors)
                Console.WriteLine($"error {error.Key}: {error.Value}");
            Console.WriteLine("error: " + errors.GeneralError);
        }
    }
}
