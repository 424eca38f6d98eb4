/*
 * Cable-box protocol over a RalderiaTransport. It logs each command's name and string before the
 * base class sends it, and installs RalderiaResponseValidation for replies.
 */
using Crestron.RAD.Common.Attributes;
using Crestron.RAD.DeviceTypes.CableBox;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.Common.Transports;
using Crestron.RAD.Common.BasicDriver;
using Crestron.SimplSharp;

namespace MivoVel.Driver
{
    internal sealed class RalderiaProtocol : ACableBoxProtocol
    {
        public RalderiaProtocol(RalderiaTransport transport, byte id) : base(transport, id)
        {
            // Responses are checked through RalderiaResponseValidation, which defers to the base
            // check.
            ResponseValidation = new RalderiaResponseValidation(ValidatedData);
        }

        /// <summary>
        /// Passes the connection state straight to the base class with no added handling.
        /// </summary>
        protected override void ConnectionChanged(bool connected)
        {
            base.ConnectionChanged(connected);
        }

        protected override bool PrepareStringThenSend(CommandSet commandSet)
        {
            LogHelper.Info($"CommandName: {commandSet.CommandName}, Command: {commandSet.Command}");
            return base.PrepareStringThenSend(commandSet);
        }
    }
}
