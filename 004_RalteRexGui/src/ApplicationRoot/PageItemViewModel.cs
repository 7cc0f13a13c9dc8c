/*
 * Describes one navigation entry: its title, which also serves as its Id, an icon, and a factory
 * that builds a new page view model each time it is called.
 */
using FluentAvalonia.UI.Controls;
using RalteRex.Common.Mvvm;

namespace RalteRex.Gui.ApplicationRoot;

class PageItemViewModel
{
    public PageItemViewModel(string title, Func<ViewModelBase> factory, FAIconSource icon)
    {
        Title = title;
        Factory = factory;
        IconSource = icon;
    }

    public string Id => Title;
    public string Title { get; set; }
    public Func<ViewModelBase> Factory { get; }
    public FAIconSource IconSource { get; }
}
