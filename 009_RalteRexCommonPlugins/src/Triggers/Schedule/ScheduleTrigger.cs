/*
 * Binds a schedule trigger's model to editable from/to times, weekday choices and an invert flag,
 * and keeps a one-line summary in Description. The constructor builds one day option per weekday,
 * each reporting toggles to OnDayToggled, which writes the choice to the model. OnInitialize
 * reloads every field from the model, and after that OnPropertyChanged stores valid edited times
 * and the flag in the model and refreshes the summary.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using RalteRex.Common;
using RalteRex.Common.Actions;

namespace RalteRex.CommonPlugins.Triggers.Schedule
{
    internal partial class ScheduleTriggerViewModel : TriggerViewModelBase
    {
        private readonly ScheduleTriggerModel _model;
        private bool _isInitialized;

        public ScheduleTriggerViewModel(ScheduleTriggerModel model)
        {
            _model = model;
            var days = new System.Collections.ObjectModel.ObservableCollection<ScheduleDayViewModel>();
            // ((int)d + 6) % 7 maps Monday (1) to 0 and Sunday (0) to 6, so the options run Monday
            // through Sunday.
            foreach (var day in Enum.GetValues<DayOfWeek>().OrderBy(d => ((int)d + 6) % 7)
                .Select(d => new ScheduleDayViewModel(d, model.Days.Contains(d), OnDayToggled)))
            {
                days.Add(day);
            }
            DayOptions = days;
            UpdateDescription();
        }

        public override TriggerBaseModel Model => _model;
        public System.Collections.ObjectModel.ObservableCollection<ScheduleDayViewModel> DayOptions { get; }
        [ObservableProperty] private string _fromText = "00:00";
        [ObservableProperty] private string _toText = "23:59";
        [ObservableProperty] private bool _invertOutput;

        protected override void OnInitialize()
        {
            // Cleared while fields are loaded so OnPropertyChanged does not write the same values
            // back into the model; it is set again at the end.
            _isInitialized = false;
            FromText = Format(_model.FromMinutes);
            ToText = Format(_model.ToMinutes);
            InvertOutput = _model.InvertOutput;
            foreach (var day in DayOptions)
            {
                // SetWithoutNotify skips the toggle callback, so reloading does not call
                // SetDaySelected on the model.
                day.SetWithoutNotify(_model.Days.Contains(day.Day));
            }
            UpdateDescription();
            _isInitialized = true;
        }

        private void OnDayToggled(ScheduleDayViewModel day)
        {
            _model.SetDaySelected(day.Day, day.IsSelected);
            UpdateDescription();
        }

        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_isInitialized)
            {
                switch (e.PropertyName)
                {
                    // Text that fails to parse leaves the model's minutes unchanged, though the
                    // summary still shows the typed text.
                    case nameof(FromText) when TryParse(FromText, out var from):
                        _model.FromMinutes = from;
                        break;
                    case nameof(ToText) when TryParse(ToText, out var to):
                        _model.ToMinutes = to;
                        break;
                    case nameof(InvertOutput):
                        _model.InvertOutput = InvertOutput;
                        break;
                }
                UpdateDescription();
            }
            base.OnPropertyChanged(e);
        }

        /// <summary>
        /// For example, 545 minutes formats as "09:05".
        /// </summary>
        private static string Format(int minutes) => $"{minutes / 60:00}:{minutes % 60:00}";

        private static bool TryParse(string text, out int minutes)
        {
            minutes = 0;
            // Rejects negative spans and spans of a full day or more; seconds are dropped by the
            // int cast, so "08:30:45" gives 510.
            if (!TimeSpan.TryParse(text, out var time) || time < TimeSpan.Zero || time.TotalMinutes >= 24 * 60)
            {
                return false;
            }
            minutes = (int)time.TotalMinutes;
            return true;
        }

        private void UpdateDescription()
        {
            var days = DayOptions.Where(d => d.IsSelected).ToList();
            // The day list is left out when no day or all seven are selected; Monday and Wednesday
            // give " on Mon, Wed".
            var dayPart = days.Count == 0 || days.Count == 7 ? "" : " on " + string.Join(", ", days.Select(d => d.ShortName));
            var invert = InvertOutput ? "Outside " : "";
            Description = $"{invert}{FromText} - {ToText}{dayPart}";
        }
    }

    internal class ScheduleDayViewModel : ObservableObject
    {
        private readonly Action<ScheduleDayViewModel> _onToggled;
        private bool _isSelected;

        public ScheduleDayViewModel(DayOfWeek day, bool isSelected, Action<ScheduleDayViewModel> onToggled)
        {
            Day = day;
            _isSelected = isSelected;
            _onToggled = onToggled;
        }

        public DayOfWeek Day { get; }
        /// <summary>
        /// The first three letters of the enum name, so Wednesday gives "Wed".
        /// </summary>
        public string ShortName => Day.ToString()[..3];

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value)
                {
                    return;
                }
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
                // The callback runs only when the value actually changes, after bindings are
                // notified.
                _onToggled(this);
            }
        }

        /// <summary>
        /// Bindings are still notified, but there is no equality check and no toggle callback.
        /// </summary>
        public void SetWithoutNotify(bool isSelected)
        {
            _isSelected = isSelected;
            OnPropertyChanged(nameof(IsSelected));
        }
    }
}
