using Elmerio.Client.Firmware;

namespace Elmerio.Client.Services
{
    public interface IFirmwareService
    {
        /// <summary>
        /// Performs a firmware update.
        /// </summary>
        /// <param name="token">The thing's token</param>
        /// <param name="firmware">The new firmware file.</param>
        /// <param name="waitForRestart">True if await the thing to restart until  the update has been installed.</param>
        /// <param name="updateProgress">Optional callback for providing current upload progress.</param>
        public Task<UpdateFirmwareResult> Update(string token, byte[] firmware, bool waitForRestart, CancellationToken cancellationToken = default(CancellationToken), Action<int, FirmwareProgressType> updateProgress = null);
    }
}
