/*
 * Wraps the ONVIF device, media and imaging services of one camera behind task-based calls for
 * clock, NTP, video encoder, image, audio and reboot settings. ConnectAsync first reads the
 * camera's clock without credentials to measure its offset from the PC. It then builds
 * authenticated clients for the Device service and for whichever Media2, Media1 and Imaging
 * services the camera advertises. Most per-stream operations find the right profile by asking each
 * profile for its RTSP address and comparing it with the stream address the caller supplies,
 * preferring an exact match over a query-subset match. Encoder reads record which media service
 * answered, and SetEncoderAsync writes through that same service.
 */
using System.Net;
using System.Net.Sockets;
using SharpOnvifClient;
using SharpOnvifClient.DeviceMgmt;
using SharpOnvifClient.Imaging;
using SharpOnvifClient.Media;
using SharpOnvifClient.Media2;
using SharpOnvifCommon;
using SharpOnvifCommon.Onvif;
using SharpOnvifCommon.Soap;

namespace RalteRex.Gui.Onvif;

/// <summary>
/// Dispose releases every service client the instance holds, so each instance should be disposed
/// once the camera is no longer used.
/// </summary>
public sealed class OnvifCameraClient : IDisposable
{
    private readonly DeviceClient _device;
    private readonly Media2Client? _media2;
    private readonly MediaClient? _media1;
    private readonly ImagingPortClient? _imaging;
    /// <summary>
    /// Media1 encoder configurations as last read, keyed by token. SetEncoderAsync passes the
    /// matching original to OnvifMedia1Adapter.ToMedia1 together with the edited Media2-shaped
    /// configuration, and refuses tokens not found here.
    /// </summary>
    private readonly Dictionary<string, VideoEncoderConfiguration> _media1Originals = new();

    private OnvifCameraClient(DeviceClient device, Media2Client? media2,
        MediaClient? media1, ImagingPortClient? imaging)
    {
        _device = device;
        _media2 = media2;
        _media1 = media1;
        _imaging = imaging;
    }

    /// <summary>
    /// True when the camera advertised at least one media service at connect time; it says nothing
    /// about whether reading its encoders will succeed.
    /// </summary>
    public bool SupportsEncoderSettings => _media2 != null || _media1 != null;

    /// <summary>
    /// Set by GetEncoderSettingsAsync to "Media2", "Media1" or null. SetEncoderAsync writes to
    /// Media1 only when this is "Media1", so on a Media1-only camera a read must come before any
    /// write.
    /// </summary>
    public string? EncoderService { get; private set; }

    /// <summary>
    /// Why Media2 was passed over on the latest encoder read; cleared at the start of each read and
    /// left null when Media2 answered or is absent.
    /// </summary>
    public string? Media2Problem { get; private set; }

    public static async Task<OnvifCameraClient> ConnectAsync(string deviceServiceUrl, string user,
        string password, CancellationToken token)
    {
        // The offset stays zero when the anonymous clock read fails or the camera reports no
        // usable UTC time; only cancellation escapes the empty catch below.
        var offset = TimeSpan.Zero;
        try
        {
            using var anonymous = new DeviceClient(deviceServiceUrl);
            // The clock is read without credentials so that the measured offset is known before
            // any authenticated client is created.
            var (cameraUtc, started) = await ReadCameraUtcAsync(anonymous, token);
            if (cameraUtc is { } utc)
                offset = utc - started;
        }
        catch (Exception) when (!token.IsCancellationRequested) { }

        // Each client gets its own settings object from CreateSettings, all with the same
        // credentials, offset and timeout.
        var settings = CreateSettings(user, password, offset);
        var device = new DeviceClient(deviceServiceUrl, settings);
        try
        {
            // If this or any later step throws, the device client is disposed and the exception
            // rethrown, so no half-built instance is returned.
            var services = await device.GetServicesAsync(false, token);

            // The namespace comparison ignores case. A missing service list or namespace yields
            // null, and that client is then not created.
            string? ServiceAddressOf(string serviceNamespace) => services.Service?
                .FirstOrDefault(s => string.Equals(s.Namespace, serviceNamespace, StringComparison.OrdinalIgnoreCase))
                ?.XAddr;

            var media2Uri = ServiceAddressOf("http://www.onvif.org/ver20/media/wsdl");
            var mediaUri = ServiceAddressOf("http://www.onvif.org/ver10/media/wsdl");

            var media2 = media2Uri == null ? null :
                new Media2Client(PointAtSameHost(media2Uri, deviceServiceUrl), CreateSettings(user, password, offset));
            var media1 = mediaUri == null ? null :
                new MediaClient(PointAtSameHost(mediaUri, deviceServiceUrl), CreateSettings(user, password, offset));
            // Imaging is matched by prefix, so any namespace starting with the ver20 imaging path
            // is accepted; the first such entry wins.
            var imagingUri = services.Service?
                .FirstOrDefault(s => s.Namespace?.StartsWith(
                    "http://www.onvif.org/ver20/imaging", StringComparison.OrdinalIgnoreCase) == true)
                ?.XAddr;
            var imaging = imagingUri == null ? null :
                new ImagingPortClient(PointAtSameHost(imagingUri, deviceServiceUrl), CreateSettings(user, password, offset));
            return new OnvifCameraClient(device, media2, media1, imaging);
        }
        catch
        {
            device.Dispose();
            throw;
        }
    }

    private static OnvifClientSettings CreateSettings(string user, string password, TimeSpan utcNowOffset) => new()
    {
        Credentials = new NetworkCredential(user, password),
        UtcNowOffset = utcNowOffset,
        Timeout = TimeSpan.FromSeconds(10),
    };

    // Re-points a service address the camera advertises at the scheme, host and port the
    // device itself was reached on.
    private static string PointAtSameHost(string serviceAddress, string deviceServiceUrl)
    {
        // If either address fails to parse as absolute, the advertised address is returned
        // unchanged.
        if (!Uri.TryCreate(serviceAddress, UriKind.Absolute, out var service) ||
            !Uri.TryCreate(deviceServiceUrl, UriKind.Absolute, out var device))
            return serviceAddress;
        // The path and query of the advertised address are kept and only scheme, host and port are
        // replaced. A service advertised under another host is therefore still called through the
        // device URL's host.
        return new UriBuilder(service) { Scheme = device.Scheme, Host = device.Host, Port = device.Port }.Uri.ToString();
    }

    public async Task<OnvifDeviceInfo> GetDeviceInfoAsync(CancellationToken token)
    {
        var info = await _device.GetDeviceInformationAsync(token);
        // Missing fields become empty strings, so callers never see null.
        return new OnvifDeviceInfo(info.Manufacturer ?? "", info.Model ?? "", info.FirmwareVersion ?? "",
            info.SerialNumber ?? "");
    }

    public async Task<OnvifCameraTime> GetTimeAsync(CancellationToken token)
    {
        var started = DateTime.UtcNow;
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var response = await _device.GetSystemDateAndTimeAsync(token);
        // The midpoint of the round trip estimates the PC time at which the camera read its clock.
        // For example, a 400 ms call started at 12:00:00.0 gives 12:00:00.2.
        var pcMidpoint = started + stopwatch.Elapsed / 2;
        var dateAndTime = response.SystemDateAndTime;
        // ToDateTime returns null for a missing or impossible date, which is an error here. That
        // check also guarantees dateAndTime is non-null where it is dereferenced below.
        var cameraUtc = ToDateTime(dateAndTime?.UTCDateTime)
            ?? throw new InvalidOperationException("The camera did not report its UTC time.");

        // NTP details are optional. If GetNTP fails for any reason other than cancellation, the
        // result reports DHCP off and no servers.
        var ntpFromDhcp = false;
        IReadOnlyList<string> ntpServers = Array.Empty<string>();
        try
        {
            var ntp = (await _device.GetNTPAsync(token)).NTPInformation;
            ntpFromDhcp = ntp?.FromDHCP ?? false;
            // Only the list in effect is reported: the DHCP-supplied servers when FromDHCP is set,
            // otherwise the manual list.
            var hosts = ntpFromDhcp ? ntp?.NTPFromDHCP : ntp?.NTPManual;
            // Each host contributes its DNS name, else its IPv4 address, else its IPv6 address;
            // hosts with none are dropped.
            ntpServers = hosts?.Select(h => h.DNSname ?? h.IPv4Address ?? h.IPv6Address)
                .Where(s => !string.IsNullOrEmpty(s)).Select(s => s!).ToList() ?? [];
        }
        catch (Exception) when (!token.IsCancellationRequested) { }

        // The offset is camera minus PC, so a positive value means the camera is ahead. Because
        // the camera reports whole seconds, the offset also carries up to a second of truncation.
        return new OnvifCameraTime(cameraUtc, cameraUtc - pcMidpoint,
            dateAndTime!.DateTimeType == SetDateTimeType.NTP, dateAndTime.DaylightSavings,
            dateAndTime.TimeZone?.TZ, ntpFromDhcp, ntpServers);
    }

    /// <summary>Sets the camera to Manual time, taking the PC's current UTC as the new value.</summary>
    public async Task SyncTimeToPcAsync(CancellationToken token)
    {
        // The current settings are read only to carry the daylight-saving flag and time zone over
        // unchanged; they fall back to false and null when the camera reports none.
        var current = (await _device.GetSystemDateAndTimeAsync(token)).SystemDateAndTime;
        // Adding half a second before the fraction is dropped below rounds to the nearest second.
        // For example, 12:00:03.7 becomes 12:00:04.2 and is sent as 12:00:04.
        var utc = DateTime.UtcNow.AddMilliseconds(500);
        var dateTime = new OnvifDateTime
        {
            Date = new Date { Year = utc.Year, Month = utc.Month, Day = utc.Day },
            Time = new Time { Hour = utc.Hour, Minute = utc.Minute, Second = utc.Second },
        };
        await _device.SetSystemDateAndTimeAsync(SetDateTimeType.Manual, current?.DaylightSavings ?? false,
            current?.TimeZone, dateTime, token);
    }

    /// <summary>Points the camera at a single NTP server (replacing its list) and switches to it.</summary>
    public async Task UseNtpServerAsync(string server, CancellationToken token)
    {
        // Only an IPv4 literal is sent as an IPv4 host; anything else, including an IPv6 literal,
        // is sent as a DNS name.
        NetworkHost host = System.Net.IPAddress.TryParse(server, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork
            ? new NetworkHost { Type = NetworkHostType.IPv4, IPv4Address = server }
            : new NetworkHost { Type = NetworkHostType.DNS, DNSname = server };
        // FromDHCP is false, so the camera uses this single manual server rather than servers
        // handed out by DHCP.
        await _device.SetNTPAsync(false, [host], token);

        var current = (await _device.GetSystemDateAndTimeAsync(token)).SystemDateAndTime;
        // The clock type is switched to NTP only after the server is set. No time value is sent,
        // and the time zone and daylight saving are carried over as read.
        await _device.SetSystemDateAndTimeAsync(SetDateTimeType.NTP, current?.DaylightSavings ?? false,
            current?.TimeZone, null, token);
    }

    public async Task<IReadOnlyList<OnvifEncoderSetting>> GetEncoderSettingsAsync(string? cameraStreamUri, CancellationToken token)
    {
        // Reset on each call so that a stale reason from an earlier read is not kept.
        Media2Problem = null;
        // Media2 is tried first. An exception is swallowed only when Media1 can take over and the
        // token isn't cancelled; otherwise it propagates, with EncoderService left at its previous
        // value.
        if (_media2 != null)
        {
            try
            {
                var settings = await GetMedia2EncoderSettingsAsync(cameraStreamUri, token);
                if (settings != null)
                {
                    EncoderService = "Media2";
                    return settings;
                }
                // Unreadable Media2 data falls through to Media1. Without Media1 the result is
                // empty and this reason is kept.
                Media2Problem = "the camera's Media2 service returned unreadable encoder settings";
            }
            catch (Exception ex) when (!token.IsCancellationRequested && _media1 != null)
            {
                Media2Problem = "the camera's Media2 service failed (" + ex.Message + ")";
            }
        }
        if (_media1 != null)
        {
            EncoderService = "Media1";
            return await GetMedia1EncoderSettingsAsync(cameraStreamUri, token);
        }
        EncoderService = null;
        return [];
    }

    private async Task<IReadOnlyList<OnvifEncoderSetting>?> GetMedia2EncoderSettingsAsync(string? cameraStreamUri, CancellationToken token)
    {
        // Passing null for both filters asks for every configuration rather than one selected by
        // configuration or profile token.
        var configurations = (await _media2!.GetVideoEncoderConfigurationsAsync(null, null, token))
            .Configurations ?? [];
        // The whole list is rejected with null if it is empty or any entry lacks a token or a
        // positive width and height, which sends the caller on to Media1.
        if (configurations.Length == 0 || configurations.Any(c =>
                string.IsNullOrEmpty(c.token) || c.Resolution is not { Width: > 0, Height: > 0 }))
        {
            return null;
        }
        // Profiles are requested with only their video encoder configuration, so each one can be
        // tied to an encoder token.
        var profileResponse = await _media2.GetProfilesAsync(null, ["VideoEncoder"], token);
        var profiles = (profileResponse.Profiles ?? [])
            .Select(p => (p.token, p.Name, encoderToken: p.Configurations?.VideoEncoder?.token)).ToList();
        var usedToken = await FindUsedEncoderAsync(profiles, cameraStreamUri,
            async profileToken =>
            {
                var streamUri = await _media2.GetStreamUriAsync("RtspUnicast", profileToken, token);
                return streamUri.Uri;
            }, token);
        var result = new List<OnvifEncoderSetting>();
        foreach (var configuration in configurations)
        {
            // Options are fetched once per configuration; a failure here propagates to
            // GetEncoderSettingsAsync.
            var optionsResponse = await _media2.GetVideoEncoderConfigurationOptionsAsync(configuration.token, null, token);
            var options = optionsResponse.Options ?? [];
            // Every configuration is returned whether used or not; the last argument is true only
            // for the encoder of the profile chosen by FindUsedEncoderAsync.
            result.Add(new OnvifEncoderSetting(configuration, options,
                ProfileNames(profiles, configuration.token), configuration.token == usedToken));
        }
        return result;
    }

    private async Task<IReadOnlyList<OnvifEncoderSetting>> GetMedia1EncoderSettingsAsync(string? cameraStreamUri, CancellationToken token)
    {
        var configurations = (await _media1!.GetVideoEncoderConfigurationsAsync(token)).Configurations ?? [];
        var profilesResponse = await _media1.GetProfilesAsync(token);
        var profiles = (profilesResponse.Profiles ?? [])
            .Select(p => (p.token, p.Name, encoderToken: p.VideoEncoderConfiguration?.token)).ToList();
        // RTP unicast over RTSP matches the "RtspUnicast" request made through Media2, so both
        // services are asked for the same kind of address.
        var setup = new SharpOnvifCommon.Onvif.StreamSetup
        {
            Stream = SharpOnvifCommon.Onvif.StreamType.RTPUnicast,
            Transport = new SharpOnvifCommon.Onvif.Transport { Protocol = SharpOnvifCommon.Onvif.TransportProtocol.RTSP },
        };
        var usedToken = await FindUsedEncoderAsync(profiles, cameraStreamUri,
            async profileToken => (await _media1.GetStreamUriAsync(setup, profileToken, token)).MediaUri?.Uri,
            token);

        // The originals are cleared first so that only encoders from this read can be written
        // back; a duplicate token keeps the later entry.
        _media1Originals.Clear();
        var result = new List<OnvifEncoderSetting>();
        foreach (var configuration in configurations)
        {
            _media1Originals[configuration.token!] = configuration;
            var optionsResponse = await _media1.GetVideoEncoderConfigurationOptionsAsync(configuration.token, null, token);
            // The configuration and its options are converted to the Media2 types, so callers
            // handle one shape whichever service answered.
            result.Add(new OnvifEncoderSetting(OnvifMedia1Adapter.ToMedia2(configuration),
                OnvifMedia1Adapter.ToMedia2(optionsResponse.Options),
                ProfileNames(profiles, configuration.token), configuration.token == usedToken));
        }
        return result;
    }

    /// <summary>
    /// Profiles are matched by encoder token. A null token matches profiles without an encoder, and
    /// an encoder used by no profile gets an empty list.
    /// </summary>
    private static IReadOnlyList<string> ProfileNames(List<(string token, string name, string? encoderToken)> profiles, string? encoderToken)
        => profiles.Where(p => p.encoderToken == encoderToken).Select(p => p.name).ToList();

    /// <summary>
    /// Asks every profile for its stream address through getStreamUri and returns the encoder token
    /// of the best match: Exact before Subset, and on a tie the earlier profile, since OrderBy is
    /// stable. Profiles whose call fails are skipped. Returns null when no stream address is given
    /// or nothing matches.
    /// </summary>
    private static async Task<string?> FindUsedEncoderAsync(List<(string token, string name, string? encoderToken)> profiles,
        string? cameraStreamUri, Func<string, Task<string?>> getStreamUri, CancellationToken token)
    {
        if (cameraStreamUri == null) return null;
        var candidates = new List<(string encoderToken, StreamMatch match)>();
        foreach (var profile in profiles)
        {
            try
            {
                var uri = await getStreamUri(profile.token);
                var match = MatchStream(uri, cameraStreamUri);
                if (match != StreamMatch.None) candidates.Add((profile.encoderToken!, match));
            }
            catch (Exception) when (!token.IsCancellationRequested) { }
        }
        return candidates.OrderBy(c => c.match).Select(c => c.encoderToken).FirstOrDefault();
    }

    /// <summary>
    /// Writes go to Media1 only when the last encoder read came from it; otherwise, including
    /// before any read, they go to Media2.
    /// </summary>
    public async Task SetEncoderAsync(VideoEncoder2Configuration configuration, CancellationToken token)
    {
        if (EncoderService == "Media1")
        {
            if (!_media1Originals.TryGetValue(configuration.token, out var original))
                throw new InvalidOperationException($"Encoder '{configuration.token}' was not read from this camera.");
            // The true argument asks the camera to persist the change.
            await _media1!.SetVideoEncoderConfigurationAsync(
                OnvifMedia1Adapter.ToMedia1(configuration, original), true, token);
            return;
        }
        if (_media2 == null)
            throw new InvalidOperationException("This camera has no usable ONVIF media service.");
        await _media2.SetVideoEncoderConfigurationAsync(configuration, token);
    }

    /// <summary>The image settings of the video source this stream comes from, together with
    /// the camera's own option ranges, or null if the camera has no ONVIF Imaging service or
    /// its settings can't be read.</summary>
    public async Task<OnvifImaging?> GetImagingAsync(string? cameraStreamUri, CancellationToken token)
    {
        if (_imaging == null) return null;
        var sourceToken = await FindVideoSourceAsync(cameraStreamUri, token);
        // FindVideoSourceAsync falls back to a profile's source even when no stream address
        // matches. Null here therefore means no media service exists or no profile carries a video
        // source.
        if (sourceToken == null) return null;
        var settings = (await _imaging.GetImagingSettingsAsync(sourceToken, token)).ImagingSettings;
        var options = (await _imaging.GetOptionsAsync(sourceToken, token)).ImagingOptions;
        return settings == null || options == null ? null : new OnvifImaging(sourceToken, settings, options);
    }

    /// <summary>Applies the given imaging settings to the video source, persisting them.</summary>
    public async Task SetImagingAsync(string videoSourceToken, ImagingSettings20 changes, CancellationToken token)
    {
        if (_imaging == null)
            throw new InvalidOperationException("This camera has no ONVIF Imaging service.");
        await _imaging.SetImagingSettingsAsync(videoSourceToken, changes, true, token);
    }

    /// <summary>The audio facts of this stream's Media1 profile: whether the device has an
    /// audio input at all, and the profile's source/encoder configurations if audio is on.</summary>
    public async Task<OnvifAudio?> GetAudioAsync(string? cameraStreamUri, CancellationToken token)
    {
        // The profile is looked up through Media1 alone, so a camera with only Media2 gets null.
        var profile = await FindMedia1ProfileAsync(cameraStreamUri, token);
        if (profile == null) return null;
        // Set from the configuration list, where a null or empty list gives false. Only an error
        // whose message mentions AudioNotSupported turns into false; any other failure propagates.
        var hasInputs = true;
        try
        {
            // _media1 is non-null here because FindMedia1ProfileAsync returns null without it.
            var sources = (await _media1!.GetAudioSourceConfigurationsAsync(token)).Configurations;
            hasInputs = sources?.Length > 0;
        }
        catch (Exception ex) when (!token.IsCancellationRequested &&
                ex.Message.Contains("AudioNotSupported", StringComparison.OrdinalIgnoreCase))
        {
            hasInputs = false;
        }
        return new OnvifAudio(profile.token, hasInputs, profile.AudioSourceConfiguration, profile.AudioEncoderConfiguration);
    }

    /// <summary>Switches the profile's audio on or off. Switching on with a configuration
    /// already present only fills the missing half; otherwise the source and encoder
    /// configurations are picked from the ones the device says fit this profile.</summary>
    public async Task SetAudioAsync(OnvifAudio current, bool on, string? sourceToken,
        string? encoderToken, CancellationToken token)
    {
        if (_media1 == null)
            throw new InvalidOperationException("This camera has no ONVIF Media1 service.");
        var profile = current.ProfileToken;
        if (!on)
        {
            // The encoder is removed before the source, and when switching on the source is added
            // before the encoder, so the encoder goes away first and comes back last.
            if (current.Encoder != null)
                await _media1.RemoveAudioEncoderConfigurationAsync(profile, token);
            if (current.Source != null)
                await _media1.RemoveAudioSourceConfigurationAsync(profile, token);
            return;
        }
        if (current.Source == null)
        {
            // A caller-supplied token wins; otherwise the first compatible configuration is used.
            // If none is compatible, this throws before anything has been added.
            sourceToken ??= (await _media1.GetCompatibleAudioSourceConfigurationsAsync(profile, token))
                .Configurations?.FirstOrDefault()?.token
                ?? throw new InvalidOperationException("The camera offers no audio source for this stream.");
            await _media1.AddAudioSourceConfigurationAsync(profile, sourceToken, token);
        }
        if (current.Encoder == null)
        {
            // If no encoder is compatible, this throws after a source may already have been added
            // above.
            encoderToken ??= (await _media1.GetCompatibleAudioEncoderConfigurationsAsync(profile, token))
                .Configurations?.FirstOrDefault()?.token
                ?? throw new InvalidOperationException("The camera offers no audio encoder for this stream.");
            await _media1.AddAudioEncoderConfigurationAsync(profile, encoderToken, token);
        }
    }

    /// <summary>The media profile whose stream is this one, found the same way the encoder
    /// panel finds the encoder in use: whichever profile serves the same address, an exact
    /// match winning over a partial one.</summary>
    private async Task<Profile?> FindMedia1ProfileAsync(string? cameraStreamUri, CancellationToken token)
    {
        if (_media1 == null || cameraStreamUri == null) return null;
        var setup = new SharpOnvifCommon.Onvif.StreamSetup
        {
            Stream = SharpOnvifCommon.Onvif.StreamType.RTPUnicast,
            Transport = new SharpOnvifCommon.Onvif.Transport { Protocol = SharpOnvifCommon.Onvif.TransportProtocol.RTSP },
        };
        // Only profiles whose address matches are kept, and profiles whose stream request fails
        // are skipped. Null means no profile matched.
        var candidates = new List<(Profile profile, StreamMatch match)>();
        foreach (var profile in (await _media1.GetProfilesAsync(token)).Profiles ?? [])
        {
            try
            {
                var uri = (await _media1.GetStreamUriAsync(setup, profile.token, token)).MediaUri?.Uri;
                if (MatchStream(uri, cameraStreamUri) is var match && match != StreamMatch.None)
                    candidates.Add((profile, match));
            }
            catch (Exception) when (!token.IsCancellationRequested) { }
        }
        // Exact sorts before Subset by enum order, and ties keep profile order.
        return candidates.OrderBy(c => c.match).Select(c => c.profile).FirstOrDefault();
    }

    public async Task<string> RebootAsync(CancellationToken token)
    {
        // Returns the camera's reboot message, or an empty string when it sends none.
        var response = await _device.SystemRebootAsync(token);
        return response.Message ?? "";
    }

    /// <summary>The video source token of the profile whose stream this is — for the imaging
    /// service, which is addressed per video source rather than per encoder or stream address.
    /// Media1 is used when present, otherwise Media2; the profile serving the closest
    /// matching stream address wins.</summary>
    private async Task<string?> FindVideoSourceAsync(string? cameraStreamUri, CancellationToken token)
    {
        // Unlike the other lookups, every profile with a video source is kept even when its
        // address doesn't match or can't be fetched. With no match, the first such profile's
        // source is returned.
        var sources = new List<(string sourceToken, StreamMatch match)>();
        if (_media1 != null)
        {
            var profiles = await _media1.GetProfilesAsync(token);
            var setup = new SharpOnvifCommon.Onvif.StreamSetup
            {
                Stream = SharpOnvifCommon.Onvif.StreamType.RTPUnicast,
                Transport = new SharpOnvifCommon.Onvif.Transport { Protocol = SharpOnvifCommon.Onvif.TransportProtocol.RTSP },
            };
            foreach (var profile in profiles.Profiles ?? [])
            {
                var source = profile.VideoSourceConfiguration?.SourceToken;
                if (source == null) continue;
                var match = StreamMatch.None;
                try
                {
                    var uri = await _media1.GetStreamUriAsync(setup, profile.token, token);
                    // A null cameraStreamUri fails Uri.TryCreate inside MatchStream and yields
                    // None, so it causes no exception here.
                    match = MatchStream(uri.MediaUri?.Uri, cameraStreamUri!);
                }
                catch (Exception) when (!token.IsCancellationRequested) { }
                sources.Add((source, match));
            }
        }
        else if (_media2 != null)
        {
            // Media2 profiles are requested with only their video source configuration.
            var profiles = await _media2.GetProfilesAsync(null, ["VideoSource"], token);
            foreach (var profile in profiles.Profiles ?? [])
            {
                var source = profile.Configurations?.VideoSource?.SourceToken;
                if (source == null) continue;
                var match = StreamMatch.None;
                try
                {
                    var uri = await _media2.GetStreamUriAsync("RtspUnicast", profile.token, token);
                    match = MatchStream(uri.Uri, cameraStreamUri!);
                }
                catch (Exception) when (!token.IsCancellationRequested) { }
                sources.Add((source, match));
            }
        }
        return sources.OrderBy(s => s.match).Select(s => s.sourceToken).FirstOrDefault();
    }

    /// <summary>
    /// Declared in order of preference, so sorting by this value puts Exact first and None last.
    /// </summary>
    internal enum StreamMatch { Exact, Subset, None }

    internal static StreamMatch MatchStream(string? onvifUri, string cameraUri)
    {
        if (!Uri.TryCreate(onvifUri, UriKind.Absolute, out var a) || !Uri.TryCreate(cameraUri, UriKind.Absolute, out var b))
            return StreamMatch.None;
        if (!string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase) ||
            EffectivePort(a) != EffectivePort(b) ||
            !string.Equals(Uri.UnescapeDataString(a.AbsolutePath).TrimEnd('/'),
                Uri.UnescapeDataString(b.AbsolutePath).TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            return StreamMatch.None;
        var aQuery = ParseQuery(a.Query);
        var bQuery = ParseQuery(b.Query);
        foreach (var (name, value) in bQuery)
        {
            if (!aQuery.TryGetValue(name, out var other) || !string.Equals(value, other, StringComparison.OrdinalIgnoreCase))
                return StreamMatch.None;
        }
        return aQuery.Count == bQuery.Count ? StreamMatch.Exact : StreamMatch.Subset;
    }

    // A port left at the scheme's default, or missing, counts as RTSP's 554.
    internal static int EffectivePort(Uri u) => u.IsDefaultPort || u.Port <= 0 ? 554 : u.Port;

    /// <summary>
    /// Keys compare case-insensitively and are unescaped like values. A repeated key keeps its last
    /// value, and a key without '=' maps to an empty string. Example: "?a=1&amp;A=2&amp;b" gives
    /// a=2 and an empty b.
    /// </summary>
    private static Dictionary<string, string> ParseQuery(string query)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            result[Uri.UnescapeDataString(parts[0])] = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "";
        }
        return result;
    }

    /// <summary>
    /// Uses the same midpoint estimate as GetTimeAsync, here on the anonymous client during
    /// connect. The UTC part is null when the camera reports no readable time.
    /// </summary>
    private static async Task<(DateTime? cameraUtc, DateTime pcMidpoint)> ReadCameraUtcAsync(DeviceClient client, CancellationToken token)
    {
        var started = DateTime.UtcNow;
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var response = await client.GetSystemDateAndTimeAsync(token);
        var pcMidpoint = started + stopwatch.Elapsed / 2;
        return (ToDateTime(response.SystemDateAndTime?.UTCDateTime), pcMidpoint);
    }

    /// <summary>
    /// Joins the camera's separate date and time parts into a UTC DateTime with whole seconds.
    /// Missing parts or out-of-range values such as month 13 give null instead of throwing.
    /// </summary>
    private static DateTime? ToDateTime(OnvifDateTime? value)
    {
        if (value?.Date == null || value.Time == null) return null;
        try
        {
            return new DateTime(value.Date.Year, value.Date.Month, value.Date.Day,
                value.Time.Hour, value.Time.Minute, value.Time.Second, DateTimeKind.Utc);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// The device client is always disposed; each media and imaging client is disposed only if its
    /// type implements IDisposable.
    /// </summary>
    public void Dispose()
    {
        _device.Dispose();
        (_media2 as IDisposable)?.Dispose();
        (_media1 as IDisposable)?.Dispose();
        (_imaging as IDisposable)?.Dispose();
    }
}
