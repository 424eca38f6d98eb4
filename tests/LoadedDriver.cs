/*
 * Loads driver 001 the way its host does: EntryPoint creates the controller, whose EventRaised and
 * PropertyChanged callbacks are recorded into concurrent queues. Concurrent queues are needed
 * because the driver can raise these from its own threads while a test reads them. Tests
 * configure, run commands and read properties through thin helpers, and poll with WaitUntil.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Drivers.Tests
{
    /// <summary>Loads driver 001 the way its host does and records what it pushes and raises.</summary>
    internal sealed class LoadedDriver : IDisposable
    {
        public LoadedDriver()
        {
            // Driver data goes under one shared folder in the system temp directory.
            var args = new DriverControllerCreationArgs(Path.Combine(Path.GetTempPath(), "nvr-driver-tests"));
            Controller = (DispatchingDeviceController)new EntryPoint().CreateDriverControllerInstance(args);
            Controller.EventRaised += e => Events.Enqueue(e);
            // Values are kept as strings, so tests compare against "True", "3" and the like.
            Controller.PropertyChanged += (id, value) => Pushes.Enqueue((id, value.ToString()));
        }

        public DispatchingDeviceController Controller { get; }
        public ConcurrentQueue<DriverEntityEvent> Events { get; } = new ConcurrentQueue<DriverEntityEvent>();
        public ConcurrentQueue<(string Id, string Value)> Pushes { get; } = new ConcurrentQueue<(string Id, string Value)>();

        public ConfigurationItemErrors Configure(string host, string port, string username, string password)
        {
            return Controller.ApplyConfiguration(new Dictionary<string, string>
            {
                ["_Host_"] = host,
                ["_Port_"] = port,
                ["_Username_"] = username,
                ["_Password_"] = password
            });
        }

        public void Do(string commandId)
        {
            Controller.RunCommand("extension:doCommand", commandId);
        }

        public string Get(string propertyId)
        {
            return Controller.GetPropertyValue(propertyId)?.ToString();
        }

        public string LastPush(string propertyId)
        {
            // Returns the latest value pushed for propertyId, or null when none was pushed,
            // because the default tuple has a null Value; Get reads the current value instead.
            return Pushes.LastOrDefault(p => p.Id == propertyId).Value;
        }

        /// <summary>
        /// Polls every 50 ms until condition holds and throws TimeoutException once the deadline
        /// has passed; the default timeout is 5000 ms.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, int timeoutMs = 5000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("Condition not met in " + timeoutMs + " ms");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            Controller.Dispose();
        }
    }
}
