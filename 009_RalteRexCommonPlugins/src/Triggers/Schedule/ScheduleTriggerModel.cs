using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RalteRex.Common.Actions;
using RalteRex.Common.Models;
using NLog;

namespace RalteRex.CommonPlugins.Triggers.Schedule
{
    /// <summary>
    /// Is active during a local-time window on chosen weekdays.
    /// </summary>
    internal class ScheduleTriggerModel : TriggerBaseModel
    {
        private const int MinutesPerDay = 24 * 60;

        private int _fromMinutes;
        private int _toMinutes;
        private HashSet<DayOfWeek> _days;

        public ScheduleTriggerModel(ScheduleTriggerConfig config, ICameraInterface cameraInterface) : base(cameraInterface)
        {
            Id = config.Id;
            _fromMinutes = Clamp(config.FromMinutes);
            _toMinutes = Clamp(config.ToMinutes);
            // Values outside 0 to 6 are dropped rather than cast, and duplicates collapse in the
            // set.
            _days = new HashSet<DayOfWeek>(
                config.Days.Where(d => d >= 0 && d <= 6).Select(d => (DayOfWeek)d));
            InvertOutput = config.InvertOutput;

            // Sets the result once so the trigger reports a state before the first tick.
            Evaluate();
        }

        public int FromMinutes
        {
            get => _fromMinutes;
            set
            {
                _fromMinutes = Clamp(value);
                Evaluate();
            }
        }

        /// <summary>
        /// Earlier than <see cref="FromMinutes"/> means the window runs past midnight: 22:00 to 06:00.
        /// Equal to it — 00:00 to 00:00 or 08:00 to 08:00 — means the whole day, which is a more
        /// useful degenerate answer than "never".
        /// </summary>
        public int ToMinutes
        {
            get => _toMinutes;
            set
            {
                _toMinutes = Clamp(value);
                Evaluate();
            }
        }

        public IReadOnlyCollection<DayOfWeek> Days => _days;

        public void SetDaySelected(DayOfWeek day, bool selected)
        {
            if (selected)
            {
                _days.Add(day);
            }
            else
            {
                _days.Remove(day);
            }

            Evaluate();
        }

        public override bool IsZeroCost => true;

        public override Task Load(CancellationToken token)
        {
            return Task.CompletedTask;
        }

        public override Task Unload()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// The clock only moves during this tick — there is no event for "it is now 22:00" to
        /// subscribe to, so it is polled here.
        /// </summary>
        public override void OnTick100Ms()
        {
            Evaluate();
        }

        protected override void Update(bool ignoreTiming = false)
        {
            Evaluate();
        }

        private void Evaluate()
        {
            UpdateResult(IsActiveAt(DateTime.Now));
        }

        /// <summary>
        /// Whether `now` falls inside the window, with the window's *start* day deciding which
        /// weekday applies once the window wraps past midnight — Sunday 22:00 to 02:00 runs the small
        /// hours of Monday and counts as part of Sunday's window, not Monday's.
        /// </summary>
        public bool IsActiveAt(DateTime now)
        {
            // Seconds are dropped, so the window edges change on whole minutes; 22:00:59 counts as
            // minute 1320.
            var minutes = now.Hour * 60 + now.Minute;

            if (_fromMinutes == _toMinutes)
            {
                return DayApplies(now.DayOfWeek);
            }

            if (_fromMinutes < _toMinutes)
            {
                // To is exclusive, so 08:00 to 17:00 is inactive from 17:00 onward.
                return DayApplies(now.DayOfWeek) && minutes >= _fromMinutes && minutes < _toMinutes;
            }

            if (minutes >= _fromMinutes)
            {
                return DayApplies(now.DayOfWeek);
            }

            if (minutes < _toMinutes)
            {
                // Before From on a wrapped window belongs to the previous day's window, so the
                // weekday is taken from yesterday: Monday 01:00 in a 22:00 to 02:00 window checks
                // Sunday.
                return DayApplies(now.AddDays(-1).DayOfWeek);
            }

            // Only reached on a wrapped window between To and From, e.g. 12:00 with 22:00 to
            // 06:00.
            return false;
        }

        private bool DayApplies(DayOfWeek day)
        {
            // An empty set means every day, matching the panel's "none ticked" rule.
            return _days.Count == 0 || _days.Contains(day);
        }

        private static int Clamp(int minutes)
        {
            // Keeps every stored time within one day, 0 to 1439 (23:59), so the comparisons in
            // IsActiveAt never see a value past midnight.
            return Math.Clamp(minutes, 0, MinutesPerDay - 1);
        }

        public override ActionTriggerConfigBase GetConfig()
        {
            return new ScheduleTriggerConfig
            {
                Id = Id,
                FromMinutes = _fromMinutes,
                ToMinutes = _toMinutes,
                InvertOutput = InvertOutput,
                Days = _days.Select(d => (int)d).Order().ToList()
            };
        }
    }
}
