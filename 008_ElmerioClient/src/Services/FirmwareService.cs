/*
 * Uploads a firmware image to the thing identified by a token over the client connection, using
 * request and acknowledge steps: a begin packet with the image size and MD5, then indexed data
 * chunks, then a commit. Each packet gets a fresh correlation id, and the reply is matched on that
 * id. A missing reply ends the update with Timeout, and a failed ack ends it with Error, at
 * whichever step it occurs. Progress goes to an optional callback. When asked, the thing's cached
 * uptime node is polled afterwards to detect the reboot.
 */
using CommonLib.Logging;
using Elmerio.Api.Firmware;
using Elmerio.Client.Firmware;
using Elmerio.Client.Helpers;
using Elmerio.Connection;
using Elmerio.Helpers;
using Elmerio.Node;
using Elmerio.Value.SimpleTypes;

namespace Elmerio.Client.Services;

public class FirmwareService : IFirmwareService
{
    private readonly IClientConnectionHandler _clientConnectionHandler;
    private readonly CorrelationIdGenerator _correlationIdGenerator;

    /// <summary>
    /// Upper bound on bytes per chunk (204800). The thing's advertised maximum can lower it
    /// further.
    /// </summary>
    private const uint DefaultChunkSize = 200 * 1024;
    
    private readonly NodeService _nodeService;
    private readonly ILogger _logger = Logger.Get<ThingManagementService>();
    
    public FirmwareService(IClientConnectionHandler clientConnectionHandler, CorrelationIdGenerator correlationIdGenerator, NodeService nodeService)
    {
        _clientConnectionHandler = clientConnectionHandler;
        _correlationIdGenerator = correlationIdGenerator;
        _nodeService = nodeService;
    }

    /// <summary>
    /// Resolves to Success, Timeout or Error. Cancellation seen between chunks throws
    /// OperationCanceledException instead of returning a result.
    /// </summary>
    public async Task<UpdateFirmwareResult> Update(string token, byte[] firmware, bool waitForRestart, CancellationToken cancellationToken = default, Action<int, FirmwareProgressType>? updateProgress = null)
    {
        // Uptime is read from the node cache before anything is sent, so it reflects the firmware
        // still running. If the node is missing or its value is not a time span, uptime stays null
        // and the restart wait is skipped later.
        var uptimeNode = _nodeService.All.FirstOrDefault(n => n.Name == "uptime" && n.Kind == NodeKind.Listener && n.Thing.Token == token);
        var uptime = (uptimeNode?.Value as ElmerioTimeSpan)?.Value;
        uint currentChunkSize = DefaultChunkSize;
        
        // Build update begin packet
        var updateFirmwareBegin = new UpdateFirmwareBeginFromUserPacket
        {
            CorrelationId = _correlationIdGenerator.GetNext(),
            ThingToken = token,
            FirmwareSize = (ulong)firmware.Length,
            FirmwareMd5 = CalculateMD5Hash(firmware)
        };
        
        // Send update begin packet
        var initialResult = await _clientConnectionHandler.SendReceivePacket<UpdateFirmwareDataAckToUserPacket>(
            logger: _logger,
            toSend: updateFirmwareBegin,
            token: cancellationToken,
            timeout: TimeSpan.FromSeconds(20),
            packetMatchFunc: p => p.CorrelationId == updateFirmwareBegin.CorrelationId);

        // Null means no ack with the matching correlation id arrived within 20 seconds.
        if (initialResult == null)
            return UpdateFirmwareResult.Timeout;
        
        if (!initialResult.IsSuccess)
            return UpdateFirmwareResult.Error(initialResult.ErrorString);

        uint byteOffset = 0;
        ushort packetIndex = 0;
        
        while (byteOffset < firmware.Length)
        {
            var correlationId = _correlationIdGenerator.GetNext();

            if (cancellationToken.IsCancellationRequested) 
                throw new OperationCanceledException();
            
            // Use maximum chunk size received from the thing.
            if (currentChunkSize > initialResult.MaxChunkSize)
                currentChunkSize = initialResult.MaxChunkSize;
            
            // A reported maximum of zero drives the size to 0 above, so a fixed 1000-byte chunk is
            // used instead. For example, a maximum of 65536 gives 65536-byte chunks, and a maximum
            // of 0 gives 1000-byte chunks.
            if (currentChunkSize == 0)
                currentChunkSize = 1000;
            
            var firmwareChunk = firmware.Slice(byteOffset, currentChunkSize);

            // PacketIndex counts chunks from 0, and DataIndex is this chunk's byte offset in the
            // image.
            var updateFirmware = new UpdateFirmwareFromUserPacket
            {
                CorrelationId = correlationId,
                ThingToken = token,
                FirmwareData = firmwareChunk,
                PacketIndex = packetIndex++,
                DataIndex = byteOffset
            };
            
            // Send chunk packet
            UpdateFirmwareDataAckToUserPacket? result = await _clientConnectionHandler.SendReceivePacket<UpdateFirmwareDataAckToUserPacket>(
                logger: _logger,
                toSend: updateFirmware,
                token: cancellationToken,
                timeout: TimeSpan.FromSeconds(35),
                packetMatchFunc: p => p.CorrelationId == correlationId);

            if (result == null)
                return UpdateFirmwareResult.Timeout;
            
            if (!result.IsSuccess)
                return UpdateFirmwareResult.Error(result.ErrorString);

            // Advances by the length of the slice actually returned, not by the requested chunk
            // size.
            byteOffset += (uint)firmwareChunk.Length;
            
            // When a restart will be awaited, uploading covers 0 to 80 and the restart phase
            // covers 80 to 100. For example, 102400 of 204800 bytes reports 40 with waiting and 50
            // without.
            var progressRange = waitForRestart ? 80 : 100;
            updateProgress?.Invoke((int)byteOffset * progressRange / firmware.Length, FirmwareProgressType.Uploading);
        }

        // Send update commit packet
        var commitPacket = new UpdateFirmwareCommitFromUserPacket
        {
            CorrelationId = _correlationIdGenerator.GetNext(),
            ThingToken = token,
        };
        
        var commitResult = await _clientConnectionHandler.SendReceivePacket<UpdateFirmwareDataAckToUserPacket>(
            logger: _logger,
            toSend: commitPacket,
            token: cancellationToken,
            timeout: TimeSpan.FromSeconds(30),
            packetMatchFunc: p => p.CorrelationId == commitPacket.CorrelationId);

        if (commitResult == null)
            return UpdateFirmwareResult.Timeout;
        
        if (!commitResult.IsSuccess)
            return UpdateFirmwareResult.Error(commitResult.ErrorString);
        
        // The restart is awaited only after a successful commit, and only if an uptime was known
        // before the upload.
        if (waitForRestart && uptime.HasValue)
            await WaitForRestart(token, uptime.Value, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(20), updateProgress, cancellationToken);

        return UpdateFirmwareResult.Success;
    }

    /// <summary>
    /// Polls the cached uptime node every 100 ms until the timeout. A reboot is detected when the
    /// uptime drops below the value taken before the update, which returns true; otherwise it
    /// returns false once the timeout passes. The delay honors cancellation.
    /// </summary>
    private async Task<bool> WaitForRestart(string token, TimeSpan uptimeBefore, TimeSpan typicalRestartDuration, TimeSpan timeout, Action<int, FirmwareProgressType>? updateProgress, CancellationToken cancellationToken)
    {
        DateTime startTime = DateTime.Now;
        while (DateTime.Now - startTime < timeout)
        {
            // GetByName from cache to reduce the load on the node interface. 
            var uptimeNode = _nodeService.All.FirstOrDefault(n => n.Name == "uptime" && n.Kind == NodeKind.Listener && n.Thing.Token == token);
            if (uptimeNode != null)
            {
                if (uptimeNode.Value is ElmerioTimeSpan uptimeAfterTs)
                {
                    var uptimeAfter = uptimeAfterTs.Value;
                    if (uptimeAfter < uptimeBefore)
                    {
                        return true;
                    }

                    var elapsed = DateTime.Now - startTime;
                    // Restart progress grows linearly over the typical duration and is mapped onto
                    // 80 to 100. For example, 2.5 s of 5 s gives 50, reported as 90, and anything
                    // past 5 s reports 100.
                    double restartProgress = elapsed >= typicalRestartDuration
                        ? 100d
                        : 100d - (typicalRestartDuration.TotalMilliseconds - elapsed.TotalMilliseconds) * 100d / typicalRestartDuration.TotalMilliseconds;
                    double totalProgress = 80d + restartProgress * 20d / 100d;
                    updateProgress?.Invoke((int)totalProgress, FirmwareProgressType.RestartingThing);
                }
            }
            await Task.Delay(100, cancellationToken);
        }

        return false;
    }

    /// <summary>
    /// Returns the MD5 digest as 32 lowercase hex characters, two per byte; this is the form sent
    /// in the begin packet.
    /// </summary>
    public string CalculateMD5Hash(byte[] input)
    {
        using var md5 = System.Security.Cryptography.MD5.Create();
        var hashBytes = md5.ComputeHash(input);

        // Convert the byte array to hexadecimal string
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < hashBytes.Length; i++)
        {
            sb.Append(hashBytes[i].ToString("x2"));
        }
        return sb.ToString();
    }
}
