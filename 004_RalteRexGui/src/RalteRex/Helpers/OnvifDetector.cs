/*
 * Checks whether a host exposes an ONVIF device service by posting a SOAP GetDeviceInformation
 * request to a fixed path on twelve common ports at once. Every probe shares one
 * TaskCompletionSource and one linked cancellation source. The first probe whose reply looks like
 * ONVIF stores its URL and cancels the others. The caller waits for that hit or for all probes to
 * end, then returns the URL, or null when none matched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RalteRex.Helpers;

public static class OnvifDetector
{
    private const string _onvifPath = "/onvif/device_service";

    private static readonly int[] _commonOnvifPorts =
    {
        80, 81, 82, 443, 8000, 8001, 8080, 8081, 8888, 8899, 9000, 10080
    };

    private const string _soapProbe =
        """
        <?xml version="1.0" encoding="utf-8"?>
        <s:Envelope xmlns:s="http://www.w3.org/2003/05/soap-envelope">
          <s:Body>
            <GetDeviceInformation xmlns="http://www.onvif.org/ver10/device/wsdl"/>
          </s:Body>
        </s:Envelope>
        """;

    public static async Task<string?> SupportsOnvifAsync(string ip, CancellationToken token)
    {
        // A linked source lets any probe cancel its siblings without cancelling the caller's
        // token.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);

        var token1 = cts.Token;
        // Continuations run asynchronously, so the awaiting caller does not resume inline on the
        // probe that sets the result.
        var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var tasks = new List<Task>();

        foreach (var port in _commonOnvifPorts)
            tasks.Add(CheckPortAsync(ip, port, token1, tcs, cts));

        // wait until the first positive or all ruled out
        await Task.WhenAny(tcs.Task, Task.WhenAll(tasks));
        // Stops probes still in flight after a hit; after a full miss every probe has already
        // finished.
        await cts.CancelAsync();

        // If no probe matched, the source was never completed, so null is returned; failed probes
        // swallow their errors and cannot fault it.
        return tcs.Task.IsCompletedSuccessfully ? tcs.Task.Result : null;
    }

    private static async Task CheckPortAsync(
        string ip,
        int port,
        CancellationToken token,
        TaskCompletionSource<string?> tcs,
        CancellationTokenSource cts)
    {
        var scheme = port == 443 ? "https" : "http";
        var url = $"{scheme}://{ip}:{port}{_onvifPath}";

        try
        {
            using var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
            };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(10) };
            using var content = new StringContent(_soapProbe, Encoding.UTF8, "application/soap+xml");

            var response = await client.PostAsync(url, content, token);
            var body = await response.Content.ReadAsStringAsync(token);

            // A 401 with a Digest challenge counts as a hit, because the unauthenticated request
            // would be refused by a protected device.
            if (response.StatusCode == HttpStatusCode.Unauthorized &&
                response.Headers.WwwAuthenticate.Any(h =>
                    string.Equals(h.Scheme, "Digest", StringComparison.OrdinalIgnoreCase)))
            {
                // TrySetResult keeps only the first hit; later hits return false and change
                // nothing.
                tcs.TrySetResult(url);
                await cts.CancelAsync();
                return;
            }

            // The status code is not checked here, so an error response whose body holds the ONVIF
            // namespace or a SOAP fault still counts.
            if (body.Contains("http://www.onvif.org", StringComparison.OrdinalIgnoreCase) ||
                body.Contains("ActionNotSupported", StringComparison.OrdinalIgnoreCase) ||
                body.Contains("<s:Fault", StringComparison.OrdinalIgnoreCase))
            {
                tcs.TrySetResult(url);
                await cts.CancelAsync();
            }
        }
        catch
        {
            // ignore port failure
        }
    }
}
