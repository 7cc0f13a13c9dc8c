/*
 * Holds one statistic row: a fixed key and caption, and an observable value that Update replaces.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RalteRex.Common.Mvvm;

namespace RalteRex.Gui.LiveCamera.ViewModels;

public partial class CameraStatisticsItemViewModel : ViewModelBase
{
    public CameraStatisticsItemViewModel(string key, string name, string value)
    {
        Key = key;
        Name = name;
        _value = value;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ToolTipValue))]
    private string _value;
    
    public string Key { get; }
    public string Name { get; }

    /// <summary>
    /// Returns the full value as a tooltip only when it is longer than 26 characters, for example a
    /// 30-character error text. Shorter values return null.
    /// </summary>
    public string? ToolTipValue
    {
        get
        {
            if (Value.Length <= MaxUntrimmedCharacters)
            {
                return null;
            }
            
            return Value;
        }
    }

    public void Update(string value)
    {
        Value = value;
    }
    
    private const int MaxUntrimmedCharacters = 26;
}
