/*
 * Cable-box device driver that keeps the username and password and builds a RalderiaTransport and
 * RalderiaProtocol pair in Initialize. OverrideUsername and OverridePassword store non-empty
 * values and pass them on to an existing transport. Initialize copies the stored values into the
 * new transport, so credentials given before or after Initialize both reach it. StateChange
 * mirrors Connected into IsAuthenticated after the base class handles the change.
 */
using Crestron.RAD.Common;
using Crestron.RAD.Common.Attributes.Programming;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.DeviceTypes.CableBox;
using Crestron.RAD.DeviceTypes.Display;
using System;
using Crestron.RAD.DeviceTypes.TelevisionTuner;
using Crestron.SimplSharp.Reflection;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Interfaces;
using Crestron.RAD.Common.ObjectModel.Feedbacks;
using Crestron.SimplSharp;
using MivoVel.Driver;

namespace MivoVel
{
    public class MivoVel : ABasicCableBox, ITcp, ISerial, IDisposable
    {
        private string _username;
        private string _password;

        public override void OverrideUsername(string username)
        {
            // A null or empty value is ignored, and the previous username and the base override
            // stay as they were.
            if (string.IsNullOrEmpty(username))
                return;

            LogHelper.Info("Username is: " + username);
            // Kept so Initialize can hand it to a transport created later.
            _username = username;

            // The transport is expected to be a RalderiaTransport for the value to reach it.
            if (ConnectionTransport != null)
            {
                (ConnectionTransport as RalderiaTransport).SetUsername(username);
            }

            base.OverrideUsername(username);
        }

        public override void OverridePassword(string password)
        {
            // As with the username, an empty value leaves the stored password untouched.
            if (string.IsNullOrEmpty(password))
                return;

            LogHelper.Info("Password is set");
            _password = password;

            if (ConnectionTransport != null)
            {
                (ConnectionTransport as RalderiaTransport).SetPassword(password);
            }

            base.OverridePassword(password);
        }

        protected override void StateChange(CableBoxStateObjects stateObject, object changeObject)
        {
            base.StateChange(stateObject, changeObject);
            // IsAuthenticated simply follows Connected; no separate check is made here.
            if (Connected)
            {
                IsAuthenticated = true;
                LogHelper.Info("Device connected and authenticated");
            }
            else
            {
                IsAuthenticated = false;
                LogHelper.Warn("Device disconnected or authentication failed");
            }
        }

        /// <summary>
        /// Returns the Port value that Initialize stores.
        /// </summary>
        int ITcp.Port
        {
            get => Port;
        }

        /// <summary>
        /// Creates the transport with the connection info and the credentials already given, and
        /// the protocol whose connection reports reach StateChange.
        /// </summary>
        public void Initialize(IPAddress ipAddress, int port)
        {
            var transport = new RalderiaTransport();
            // The int port is cast to ushort, so values above 65535 wrap: 65616 becomes 80.
            transport.SetConnectionInfo(ipAddress, (ushort)port);
            transport.SetUsername(_username);
            transport.SetPassword(_password);
            ConnectionTransport = transport;
            Port = port;

            var protocol = new RalderiaProtocol(transport, Id);
            // Protocol state changes are routed to this class's StateChange, which updates
            // IsAuthenticated.
            protocol.StateChange += StateChange;
            DeviceProtocol = protocol;
        }

        public void Dispose()
        {
            if (ConnectionTransport != null)
            {
                // Dispose only drops the transport reference; nothing is called on the transport.
                ConnectionTransport = null;
            }
        }


        /// <summary>
        /// Provides access to the current username.
        /// </summary>
        /// <returns>The username as a string.</returns>
        public string GetUsername()
        {
            return _username;
        }

        /// <summary>
        /// Provides access to the current password.
        /// </summary>
        /// <returns>The password as a string.</returns>
        public string GetPassword()
        {
            return _password;
        }
    }
}
