/*
 * Finds the mp3 files in the Assets/Sounds folder under the application's base directory, names
 * each by its file name without the extension, and plays a named one on request through a new
 * GStreamer-based playback. Every playback shares the one event source held here. Errors raised on
 * that source are logged, and log events are dropped. Initialize must run before PlaySound,
 * because until then the list is empty and every request returns null. Disposing only unsubscribes
 * from the event source.
 */
using RalteRex.Common.Services;
using RalteRex.Gstreamer.Helpers;
using RalteRex.Gstreamer.Playbacks;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace RalteRex.Gui.Services
{
    public class AudioAlertService : IAudioAlertService, IDisposable
    {
        private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();
        private readonly List<AudioFileRecord> _audioFiles = new();

        /// <summary>
        /// Shared by every playback that PlaySound creates, so one pair of handlers covers all of
        /// them.
        /// </summary>
        private GstStreamEventSource _eventSource = new GstStreamEventSource();

        public string[] Sounds { get; private set; } = [];

        public AudioAlertService()
        {
            _eventSource.OnLog += OnLog;
            _eventSource.OnError += OnError;
        }
        void OnError(object? sender, (string Message, Exception? Exception, string StreamId) args)
        {
            _logger.Error("[Audio] {0}", args.Message);
        }
        void OnLog(object? sender, GstLogEvent e)
        {
        }
        public void Initialize()
        {
            var directorty = new DirectoryInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "Sounds"));
            foreach (var file in directorty.GetFiles("*.mp3"))
            {
                var path = file.FullName?.ToString();
                if (file.Exists)
                {
                    var name = Path.GetFileNameWithoutExtension(path);
                    // Id and Name both get the bare file name, so "alarm.mp3" is listed as
                    // "alarm".
                    _audioFiles.Add(new AudioFileRecord(name, name, path));
                }
            }
            Sounds = _audioFiles.Select(a => a.Name).ToArray();
        }

        public async Task<IAudioAlertSound?> PlaySound(string sound, int volume, bool loop)
        {
            // The match is exact and case-sensitive. If two records share a name, the first one
            // added wins.
            var audioFile = _audioFiles.FirstOrDefault(a => a.Name == sound);
            if (audioFile == null)
            {
                return null;
            }
            // Each call builds its own playback, so the same sound can play more than once at a
            // time. The returned wrapper owns it.
            var soundPlayback = new SoundFilePlayback(audioFile.Path, _eventSource) { Volume = volume, Loop = loop };
            await soundPlayback.Start();
            return new AudioAlertSound(soundPlayback);
        }

        public void Dispose()
        {
            _eventSource.OnLog -= OnLog;
            _eventSource.OnError -= OnError;
        }
        record AudioFileRecord(string Id, string Name, string Path);


    }
}
