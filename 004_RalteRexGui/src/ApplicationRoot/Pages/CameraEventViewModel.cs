/*
 * Wraps one CameraEvent for display, passing its fields through and deriving text, a category and
 * a glyph from its detections and event types. Headline, Category and Glyph all start from the
 * detections list; when it is empty, Headline falls back to the event types and the other two to a
 * case-insensitive "motion" check on them. HasVideo is the only stored state, and it is computed
 * by Refresh, which the constructor calls once and callers may repeat later.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using RalteRex.Gui.Events;
using RalteRex.Gui.Logging;
using System.Linq;

namespace RalteRex.Gui.ApplicationRoot.Pages
{
    // ===========================================================
    //  ViewModel wrapping a CameraEvent
    // ===========================================================

    public partial class CameraEventViewModel : ObservableObject
    {
        readonly CameraEvent _event;

        public CameraEventViewModel(CameraEvent cameraEvent)
        {
            _event = cameraEvent;
            // Refresh is called here so HasVideo reflects the disk at construction instead of its
            // default false.
            Refresh();
        }

        public Guid Id => _event.Id;
        public Guid CameraId => _event.CameraId;
        public DateTime Timestamp => _event.Timestamp;
        public string CameraName => _event.CameraName;
        public string TimestampText => _event.Timestamp.ToString("yyyy-MM-dd HH:mm:ss");
        public string EventTypeText => string.Join(", ", _event.EventTypes);
        public string ObjectTypesText => string.Join(", ", _event.ObjectTypes);
        public string VideoPath => _event.VideoPath;
        public string DetectionsPath => _event.DetectionsPath;

        /// <summary>
        /// Joins one phrase per detection. For example, label "car" with direction "north" gives
        /// "Car driving from north", and label "person" with no direction and region "yard" gives
        /// "Person detected in the yard". With no detections it joins the event types, and with
        /// neither it returns "Event".
        /// </summary>
        public string Headline
        {
            get
            {
                if (_event.Detections.Count > 0)
                {
                    var parts = _event.Detections.Select(d => string.IsNullOrEmpty(d.Direction)
                        ? $"{Capitalize(d.Label)} detected in the {d.Region}"
                        : $"{Capitalize(d.Label)} {Verb(d.Label)} from {d.Direction}");
                    return string.Join(", ", parts);
                }
                if (_event.EventTypes.Count > 0)
                    return string.Join(", ", _event.EventTypes);
                return "Event";
            }
        }

        public string SubText => $"{CameraName} • {TimestampText}";
        public string TimeText => _event.Timestamp.ToString("HH:mm:ss");

        /// <summary>
        /// Compares the timestamp's date with the local DateTime.Today, so only today and the day
        /// before get words; any other day is formatted with the short weekday, day and month.
        /// </summary>
        public string DayText
        {
            get
            {
                var d = _event.Timestamp.Date;
                if (d == DateTime.Today) return "Today";
                if (d == DateTime.Today.AddDays(-1)) return "Yesterday";
                return _event.Timestamp.ToString("ddd d MMM");
            }
        }

        /// <summary>
        /// Groups the first detection's lowercased label into person, vehicle or animal. An unknown
        /// label, no detections or a null label falls to the default, which picks "motion" if any
        /// event type contains that word, ignoring case.
        /// </summary>
        public string Category
        {
            get
            {
                switch (PrimaryLabel)
                {
                    case "person": case "people": return "person";
                    case "car": case "bus": case "truck": case "motorcycle": case "motorbike": case "bicycle": return "vehicle";
                    case "cat": case "dog": case "cow": case "horse": case "sheep": case "bird": return "animal";
                    default:
                        return _event.EventTypes.Any(t => t.Contains("motion", StringComparison.OrdinalIgnoreCase)) ? "motion" : "other";
                }
            }
        }

        /// <summary>
        /// Only the first detection counts, and the result is null when there are none or its label
        /// is null, which sends both switches to their default branch.
        /// </summary>
        string PrimaryLabel => _event.Detections.Count > 0 ? _event.Detections[0].Label?.ToLowerInvariant() : null;

        /// <summary>
        /// Labels without a case here, including some that Category treats as animals, fall to the
        /// default, which uses the same motion check as Category.
        /// </summary>
        public string Glyph
        {
            get
            {
                switch (PrimaryLabel)
                {
                    case "person": case "people": return "\U0001F6B6";
                    case "car": return "\U0001F697";
                    case "truck": return "\U0001F69A";
                    case "bus": return "\U0001F68C";
                    case "motorcycle": case "motorbike": return "\U0001F3CD";
                    case "bicycle": return "\U0001F6B2";
                    case "cat": return "\U0001F408";
                    case "dog": return "\U0001F415";
                    case "bird": return "\U0001F426";
                    default:
                        return _event.EventTypes.Any(t => t.Contains("motion", StringComparison.OrdinalIgnoreCase)) ? "〰" : "\U0001F514";
                }
            }
        }

        /// <summary>
        /// Uppercases only the first character and keeps the rest, so "car" becomes "Car"; null or
        /// empty input is returned unchanged.
        /// </summary>
        private static string Capitalize(string v) => string.IsNullOrEmpty(v) ? v : char.ToUpper(v[0]) + v.Substring(1);

        /// <summary>
        /// A null label is treated as empty and gets "moving".
        /// </summary>
        private static string Verb(string label)
        {
            switch ((label ?? "").ToLowerInvariant())
            {
                case "person": case "people": return "walking";
                case "car": case "bus": case "truck": case "motorcycle": case "motorbike": return "driving";
                case "bicycle": return "cycling";
                default: return "moving";
            }
        }

        [ObservableProperty]
        bool hasVideo;

        /// <summary>
        /// HasVideo needs both a non-empty path and an existing file. The VideoPath notification
        /// lets bindings that read it re-evaluate along with HasVideo.
        /// </summary>
        public void Refresh()
        {
            HasVideo = !string.IsNullOrEmpty(_event.VideoPath) &&
                       System.IO.File.Exists(_event.VideoPath);

            OnPropertyChanged(nameof(VideoPath));
        }
    }
}
