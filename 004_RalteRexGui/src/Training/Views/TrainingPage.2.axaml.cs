/*
 * Builds, in code, the item controls the training page uses to show datasets and their images. A
 * nested static builder returns a two-line dataset template, a WrapPanel for thumbnails, and a
 * fixed-size thumbnail template with status, split and box-count badges over the image. Every
 * binding is resolved by property name against the item's DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

using RalteRex.Gui.Training.ViewModels;
using RalteRex.Remote;

namespace RalteRex.Gui.Training.Views
{
  public partial class TrainingPage : UserControl
  {
    public TrainingPage()
    {
      // Loads the page's markup-defined content, which the builders below leave untouched.
      this.InitializeComponent();
    }

    private static class PageBuilder
    {
      // Item template for a DatasetListItemViewModel.
      public static Control BuildPageLayout()
      {
        // A default StackPanel stacks vertically, so the description hint sits under the semibold
        // name.
        var panel = new StackPanel();

        var name = new TextBlock { FontWeight = FontWeight.SemiBold };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        panel.Children.Add(name);

        var hint = new TextBlock();
        hint.Classes.Add("hint");
        hint.Bind(TextBlock.TextProperty, new Binding("Description"));
        panel.Children.Add(hint);

        return panel;
      }

      // Items panel for the thumbnail list.
      public static Control BuildWrapPanelLayout()
      {
        return new WrapPanel();
      }

      // Item template for a DatasetImageItemViewModel.
      public static Control BuildThumbnailGridLayout(TrainingPage page)
      {
        var grid = new Grid
        {
          Width = 160d,
          Height = 120d,
        };
        grid.Bind(ToolTip.TipProperty, new Binding("FileName"));
        // The handler belongs to the given page instance, so each thumbnail routes its double-tap
        // back to that page.
        grid.AddHandler(InputElement.DoubleTappedEvent, page.OnThumbnailDoubleTapped);

        var imageBorder = new Border
        {
          Background = new ImmutableSolidColorBrush(Color.FromUInt32(0x20808080u)),
          CornerRadius = new CornerRadius(3d),
        };
        // Uniform scaling keeps the aspect ratio inside the 160 by 120 cell, leaving margins
        // rather than cropping.
        var image = new Image { Stretch = Stretch.Uniform };
        image.Bind(Image.SourceProperty, new Binding("Thumbnail"));
        imageBorder.Child = image;
        // With no rows or columns, all grid children share one cell, and later ones draw over the
        // image.
        grid.Children.Add(imageBorder);

        var badges = new StackPanel
        {
          Margin = new Thickness(3d),
          HorizontalAlignment = HorizontalAlignment.Left,
          VerticalAlignment = VerticalAlignment.Top,
          Orientation = Orientation.Horizontal,
          Spacing = 3d,
        };

        var statusBadge = new Border();
        statusBadge.Classes.Add("badge");
        // The status color comes from the view model, unlike the fixed brushes of the split and
        // box badges.
        statusBadge.Bind(Border.BackgroundProperty, new Binding("StatusBrush"));
        var statusText = new TextBlock();
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusText"));
        statusBadge.Child = statusText;
        badges.Children.Add(statusBadge);

        var splitBadge = new Border();
        splitBadge.Classes.Add("badge");
        splitBadge.Background = new ImmutableSolidColorBrush(Color.FromUInt32(0xA0000000u));
        var splitText = new TextBlock();
        splitText.Bind(TextBlock.TextProperty, new Binding("Split"));
        splitBadge.Child = splitText;
        badges.Children.Add(splitBadge);

        grid.Children.Add(badges);

        var boxBadge = new Border();
        boxBadge.Classes.Add("badge");
        boxBadge.Margin = new Thickness(3d);
        boxBadge.HorizontalAlignment = HorizontalAlignment.Right;
        boxBadge.VerticalAlignment = VerticalAlignment.Bottom;
        boxBadge.Background = new ImmutableSolidColorBrush(Color.FromUInt32(0xA0000000u));
        var boxText = new TextBlock();
        // With BoxCount 7 the text reads "7 boxes", and 1 gives "1 boxes".
        boxText.Bind(TextBlock.TextProperty, new Binding("BoxCount") { StringFormat = "{0} boxes" });
        boxBadge.Child = boxText;
        grid.Children.Add(boxBadge);

        return grid;
      }
    }
  }
}
