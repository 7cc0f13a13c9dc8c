/*
 * Phase reported together with firmware update progress: uploading the image, or restarting the
 * thing.
 */
namespace Elmerio.Client.Services
{
    public enum FirmwareProgressType
    {
        Uploading,

        RestartingThing
    }
}
