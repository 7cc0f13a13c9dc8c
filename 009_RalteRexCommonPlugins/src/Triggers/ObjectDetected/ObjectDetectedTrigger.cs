using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RalteRex.CommonPlugins.Triggers.ObjectDetected
{
    /// <summary>Maps the friendly sensitivity choices to the settings they stand for.</summary>
    internal readonly record struct SensitivityPreset(float MinimumConfidence);

    internal static class DetectionSensitivityPresets
    {
        /// <summary>
        /// Custom, and any other value, has no preset and yields null.
        /// </summary>
        public static SensitivityPreset? For(DetectionSensitivity sensitivity) => sensitivity switch
        {
            DetectionSensitivity.Low => new SensitivityPreset(0.6f),
            DetectionSensitivity.Normal => new SensitivityPreset(0.4f),
            DetectionSensitivity.High => new SensitivityPreset(0.25f),
            _ => null,
        };

        /// <summary>Which choice the saved settings correspond to, or Custom when they match none.</summary>
        public static DetectionSensitivity Match(float minimumConfidence)
        {
            // The presets are checked from Low to High; the first within tolerance wins.
            foreach (var candidate in new[] { DetectionSensitivity.Low, DetectionSensitivity.Normal, DetectionSensitivity.High })
            {
                if (For(candidate) is { } preset && NearlyEqual(preset.MinimumConfidence, minimumConfidence))
                {
                    return candidate;
                }
            }
            return DetectionSensitivity.Custom;
        }

        /// <summary>
        /// Confidences saved as floats may not compare exactly, so values within 0.001 count as
        /// equal, e.g. 0.4005 matches Normal.
        /// </summary>
        private static bool NearlyEqual(float a, float b) => Math.Abs(a - b) < 0.001f;
    }

    /// <summary>
    /// A named group of object labels, so a filter can say "any animal" or "any vehicle" instead of
    /// making someone tick each animal or vehicle by hand.
    /// </summary>
    internal readonly record struct ObjectCategory(string Name, string[] Members);

    internal static class ObjectCategories
    {
        // A group counts as present when at least this many of its members are in the saved
        // filter, or all of them for groups with fewer members.
        private const int MinimumMembersPresent = 2;

        public static readonly ObjectCategory[] All =
        {
            new("Person", ["person"]),
            new("Vehicles", ["bicycle", "car", "motorcycle", "motorbike", "bus", "train", "truck", "airplane", "aeroplane", "boat"]),
            new("Animals", ["bird", "cat", "dog", "horse", "sheep", "cow", "elephant", "bear", "zebra", "giraffe"]),
            new("Bags", ["backpack", "handbag", "suitcase"]),
        };

        /// <summary>The groups present in a set of labels, with the members they cover.</summary>
        public static List<(ObjectCategory Category, List<string> MembersPresent)> Resolve(IEnumerable<string> labels)
        {
            // The labels are materialised once because they are enumerated again for each
            // category.
            var present = labels.ToList();
            var groups = new List<(ObjectCategory, List<string>)>();
            foreach (var category in All)
            {
                // Matching ignores case, and the labels keep their saved spelling; a label
                // repeated in the input is counted again.
                var members = present.Where(l => category.Members.Contains(l, StringComparer.OrdinalIgnoreCase)).ToList();
                // Two of a larger group are enough; the one-member Person group needs its single
                // label, e.g. "car" and "bus" make Vehicles present.
                if (members.Count >= Math.Min(MinimumMembersPresent, category.Members.Length))
                {
                    groups.Add((category, members));
                }
            }
            return groups;
        }
    }

    internal partial class ObjectCategoryOption : ObservableObject
    {
        private readonly Action<ObjectCategoryOption, bool> _onToggled;
        private bool _updatingFromMembers;
        private bool _wasIndeterminate;

        public ObjectCategoryOption(string name, IReadOnlyList<string> members, Action<ObjectCategoryOption, bool> onToggled)
        {
            Name = name;
            Members = members;
            _onToggled = onToggled;
        }

        public string Name { get; }
        public IReadOnlyList<string> Members { get; }
        [ObservableProperty] private string _countText = string.Empty;
        [ObservableProperty] private bool? _isSelected;

        /// <summary>Recalculates the tick state from how many members are selected.</summary>
        public void SyncFromMembers(int selectedCount)
        {
            // The flag stops the IsSelected assignment below from being treated as a user click;
            // finally clears it even if a handler throws.
            _updatingFromMembers = true;
            try
            {
                // None selected is false, all selected is true, and a partial selection is null
                // (indeterminate).
                IsSelected = selectedCount == 0 ? false : selectedCount == Members.Count ? true : null;
                _wasIndeterminate = IsSelected is null;
                CountText = $"{selectedCount} of {Members.Count}";
            }
            finally
            {
                _updatingFromMembers = false;
            }
        }

        // A click on an indeterminate group means "select them all", not "clear them".
        partial void OnIsSelectedChanged(bool? value)
        {
            if (_updatingFromMembers)
            {
                return;
            }
            // _wasIndeterminate is only set in SyncFromMembers, so it holds the state from before
            // this click.
            var selectAll = _wasIndeterminate || value == true;
            _onToggled?.Invoke(this, selectAll);
        }
    }
}
