/*
 * Kinds of firmware update outcome, exposed through UpdateFirmwareResult.Type.
 */
namespace Elmerio.Client.Firmware
{
    public enum UpdateFirmwareResultType
    {
        Success,
        Failure,
        Timeout
    }
}
