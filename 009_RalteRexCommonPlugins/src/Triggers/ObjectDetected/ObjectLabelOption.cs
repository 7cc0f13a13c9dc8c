/*
 * Pairs a fixed label name with an observable selection flag, and passes itself to the
 * constructor's callback whenever that flag changes.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace RalteRex.CommonPlugins.Triggers.ObjectDetected
{
    internal partial class ObjectLabelOption : ObservableObject
    {
        private readonly Action<ObjectLabelOption> _onChanged;

        public ObjectLabelOption(string name, bool isSelected, Action<ObjectLabelOption> onChanged)
        {
            Name = name;
            // The flag is set before the callback is stored, so the initial value never triggers
            // the callback.
            IsSelected = isSelected;
            _onChanged = onChanged;
        }

        public string Name { get; }

        [ObservableProperty]
        public partial bool IsSelected { get; set; }

        partial void OnIsSelectedChanged(bool value)
        {
            _onChanged?.Invoke(this);
        }
    }
}
