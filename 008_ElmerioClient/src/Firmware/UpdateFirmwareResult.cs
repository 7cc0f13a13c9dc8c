/*
 * Immutable outcome of a firmware update, pairing a result kind with an error description. The
 * constructor is private, so instances come only from the three static factories.
 */
namespace Elmerio.Client.Firmware
{
    public class UpdateFirmwareResult
    {
        private UpdateFirmwareResult(UpdateFirmwareResultType type, string errorDescripion = "")
        {
            Type = type;
            ErrorDescription = errorDescripion;
        }


        /// <summary>
        /// Success and Timeout are properties that build a new instance on every read. Success
        /// leaves ErrorDescription empty, and Timeout fills it with "Timeout".
        /// </summary>
        public static UpdateFirmwareResult Success => new UpdateFirmwareResult(UpdateFirmwareResultType.Success);
        public static UpdateFirmwareResult Error(string errorDescription) => new UpdateFirmwareResult(UpdateFirmwareResultType.Failure, errorDescription);
        public static UpdateFirmwareResult Timeout => new UpdateFirmwareResult(UpdateFirmwareResultType.Timeout, "Timeout");



        public UpdateFirmwareResultType Type { get; }
        public string ErrorDescription { get; }
    }
}
