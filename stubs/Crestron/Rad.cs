// Stand-in for Crestron's RAD (Reference Architecture Driver) libraries: the transport, protocol
// and cable-box base classes that driver 002 builds on, with only the members it calls.
using System;
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Transports;
using Crestron.SimplSharp;

namespace Crestron.RAD.Common.Transports
{
    public abstract class ATransportDriver
    {
        public bool IsEthernetTransport { get; protected set; }

        /// <summary>The transport reports its connection state here.</summary>
        public Action<bool> ConnectionChanged { get; set; }

        public abstract void SendMethod(string command, object[] parameters);
        public abstract void Start();
        public abstract void Stop();
    }
}

namespace Crestron.RAD.Common.Enums
{
    public enum CommonCommandGroupType
    {
        Unknown
    }
}

namespace Crestron.RAD.Common.BasicDriver
{
    public class CommandSet
    {
        public CommandSet(string commandName, string command)
        {
            CommandName = commandName;
            Command = command;
        }

        public string CommandName { get; }
        public string Command { get; }
    }

    public class DataValidation { }

    public class ValidatedRxData
    {
        public ValidatedRxData(bool ready, string data)
        {
            Ready = ready;
            Data = data;
        }

        public bool Ready { get; }
        public string Data { get; }
    }

    public class ResponseValidation
    {
        public ResponseValidation(DataValidation dataValidation)
        {
            DataValidation = dataValidation;
        }

        protected DataValidation DataValidation { get; set; }

        /// <summary>A response is ready when it holds any text.</summary>
        public virtual ValidatedRxData ValidateResponse(string response, CommonCommandGroupType commandGroupType)
        {
            return new ValidatedRxData(!string.IsNullOrEmpty(response), response);
        }
    }
}

namespace Crestron.RAD.Common.Interfaces
{
    public interface ITcp
    {
        int Port { get; }

        void Initialize(IPAddress ipAddress, int port);
    }

    public interface ISerial { }
}

namespace Crestron.RAD.DeviceTypes.CableBox
{
    public enum CableBoxStateObjects
    {
        Connection
    }

    public abstract class ACableBoxProtocol
    {
        protected ACableBoxProtocol(ATransportDriver transport, byte id)
        {
            Transport = transport;
            Id = id;
            transport.ConnectionChanged = ConnectionChanged;
        }

        public byte Id { get; }
        protected ATransportDriver Transport { get; }
        protected DataValidation ValidatedData { get; } = new DataValidation();
        protected ResponseValidation ResponseValidation { get; set; }

        /// <summary>State reports for the device, such as the connection state.</summary>
        public event Action<CableBoxStateObjects, object> StateChange;

        protected virtual void ConnectionChanged(bool connected)
        {
            StateChange?.Invoke(CableBoxStateObjects.Connection, connected);
        }

        protected virtual bool PrepareStringThenSend(CommandSet commandSet)
        {
            Transport.SendMethod(commandSet.Command, null);
            return true;
        }

        internal bool Send(CommandSet commandSet)
        {
            return PrepareStringThenSend(commandSet);
        }
    }

    public abstract class ABasicCableBox
    {
        public byte Id { get; set; }
        public int Port { get; protected set; }
        public ATransportDriver ConnectionTransport { get; protected set; }
        protected ACableBoxProtocol DeviceProtocol { get; set; }
        public bool Connected { get; protected set; }
        public bool IsAuthenticated { get; protected set; }

        public virtual void OverrideUsername(string username) { }

        public virtual void OverridePassword(string password) { }

        protected virtual void StateChange(CableBoxStateObjects stateObject, object changeObject)
        {
            if (stateObject == CableBoxStateObjects.Connection)
                Connected = (bool)changeObject;
        }

        public void Connect()
        {
            ConnectionTransport?.Start();
        }

        public void Disconnect()
        {
            ConnectionTransport?.Stop();
        }

        /// <summary>Presses a navigation key (Up, Down, Left, Right, Enter, Escape) through the protocol.</summary>
        public void PressKey(string key)
        {
            DeviceProtocol?.Send(new CommandSet(key, key));
        }
    }
}

namespace Crestron.RAD.Common
{
    // Makes the namespaces that the driver imports resolvable; nothing in them is called.
    internal static class NamespaceMarker { }
}

namespace Crestron.RAD.Common.Attributes
{
    internal static class NamespaceMarker { }
}

namespace Crestron.RAD.Common.Attributes.Programming
{
    internal static class NamespaceMarker { }
}

namespace Crestron.RAD.Common.ObjectModel.Feedbacks
{
    internal static class NamespaceMarker { }
}

namespace Crestron.RAD.DeviceTypes.Display
{
    internal static class NamespaceMarker { }
}

namespace Crestron.RAD.DeviceTypes.TelevisionTuner
{
    internal static class NamespaceMarker { }
}
