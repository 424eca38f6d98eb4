/*
 * Response validator that keeps the given DataValidation and passes every response to the base
 * ResponseValidation unchanged, adding no checks of its own.
 */
using Crestron.RAD.Common.BasicDriver;
using Crestron.RAD.Common.Enums;
using Crestron.RAD.DeviceTypes.CableBox;

namespace MivoVel.Driver
{
    internal sealed class RalderiaResponseValidation : ResponseValidation
    {
        public RalderiaResponseValidation(DataValidation dataValidation) : base(dataValidation)
        {
            DataValidation = dataValidation;
        }

        public override ValidatedRxData ValidateResponse(string response, CommonCommandGroupType commandGroupType)
        {
            return base.ValidateResponse(response, commandGroupType);
        }

    }
}
