#pragma warning disable 1591

namespace RalteRex.Gui.AddCamera.Views;

public partial class AddCameraDialogView : global::Avalonia.Controls.UserControl
{
    /// <summary>
    /// Each nested brace block creates one control, adds it to the current container, and stores
    /// that container in a __parentN variable, so nesting depth follows the digit suffix. The same
    /// __controlN name is declared again in sibling scopes without clashing.
    /// </summary>
    private global::Avalonia.Controls.Grid BuildLayout()
    {
        var __root = new global::Avalonia.Controls.Grid();
        var __parent = __root;
        __root.Margin = new global::Avalonia.Thickness(25, 20, 25, 20);
        // Row 0 and row 2 are Auto and size to their content, so the 0 passed with Auto is
        // ignored; row 1 is Star and takes whatever height remains.
        __root.RowDefinitions = new global::Avalonia.Controls.RowDefinitions { new global::Avalonia.Controls.RowDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)), new global::Avalonia.Controls.RowDefinition(new global::Avalonia.Controls.GridLength(1, global::Avalonia.Controls.GridUnitType.Star)), new global::Avalonia.Controls.RowDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)) };
        {
            var __control = new global::Avalonia.Controls.StackPanel
            {
            };
            __parent.Children.Add(__control);
            var __parent1 = __control;
            // Grid.Row is an attached property, so it can be set after the control is added to the
            // grid and still takes effect at layout.
            global::Avalonia.Controls.Grid.SetRow(__control, 0);
            __control.Margin = new global::Avalonia.Thickness(0, 0, 0, 20);
            {
                var __control1 = new global::Avalonia.Controls.TextBlock
                {
                    FontSize = 18,
                    FontWeight = global::Avalonia.Media.FontWeight.Bold,
                    Text = @"Add Camera",
                };
                __parent1.Children.Add(__control1);
            }
            {
                var __control1 = new global::Avalonia.Controls.TextBlock
                {
                    Margin = new global::Avalonia.Thickness(0, 5, 0, 0),
                    Opacity = 0.7,
                    Text = @"Enter camera details and preview the stream before adding.",
                    TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                };
                __parent1.Children.Add(__control1);
            }
            {
                var __control1 = new global::Avalonia.Controls.StackPanel
                {
                };
                __parent1.Children.Add(__control1);
                var __parent2 = __control1;
                {
                    var __control2 = new global::Avalonia.Controls.StackPanel
                    {
                        Orientation = global::Avalonia.Layout.Orientation.Horizontal,
                        Spacing = 8,
                        Margin = new global::Avalonia.Thickness(0, 10, 0, 0),
                    };
                    // Shown only while the view model reports that a discovery search is running;
                    // the panel at 78 uses the negated path, so exactly one of the two is visible
                    // at any time.
                    __control2.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Data.Binding("IsSearchingForCameras"));
                    __parent2.Children.Add(__control2);
                    var __parent3 = __control2;
                    {
                        var __control3 = new global::RalteRex.Gui.Controls.ProgressRing
                        {
                            IsIndeterminate = true,
                            Width = 12,
                            Height = 12,
                        };
                        __parent3.Children.Add(__control3);
                    }
                    {
                        var __control3 = new global::Avalonia.Controls.TextBlock
                        {
                            Text = @"Searching for cameras...",
                        };
                        __parent3.Children.Add(__control3);
                    }
                }
                {
                    var __control2 = new global::Avalonia.Controls.StackPanel
                    {
                    };
                    // The leading "!" in an Avalonia binding path negates the value, so this panel
                    // holds the results header only after the search finishes.
                    __control2.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Data.Binding("!IsSearchingForCameras"));
                    __parent2.Children.Add(__control2);
                    var __parent3 = __control2;
                    {
                        var __control3 = new global::Avalonia.Controls.TextBlock
                        {
                            Margin = new global::Avalonia.Thickness(5, 10, 0, 5),
                            FontWeight = global::Avalonia.Media.FontWeight.SemiBold,
                            Text = @"Discovered Cameras:",
                        };
                        // The double negation turns the count into a boolean. A count of 3 becomes
                        // !3 = false and then true, which shows the header; a count of 0 becomes
                        // true and then false, which hides it.
                        __control3.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Data.Binding("!!DiscoveredCameraDevices.Count"));
                        __parent3.Children.Add(__control3);
                    }
                    {
                        var __control3 = new global::Avalonia.Controls.TextBlock
                        {
                            Margin = new global::Avalonia.Thickness(5, 10, 0, 5),
                            FontWeight = global::Avalonia.Media.FontWeight.SemiBold,
                            Text = @"No cameras found",
                        };
                        // A single negation gives the opposite result: a count of 0 yields true,
                        // so the empty message replaces the header.
                        __control3.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Data.Binding("!DiscoveredCameraDevices.Count"));
                        __parent3.Children.Add(__control3);
                    }
                }
                {
                    var __control2 = new global::Avalonia.Controls.ListBox
                    {
                    };
                    __parent2.Children.Add(__control2);
                    // OneWay means the list only reads DiscoveredCameraDevices and never assigns a
                    // new collection back to it.
                    __control2.Bind(global::Avalonia.Controls.ItemsControl.ItemsSourceProperty, new global::Avalonia.Data.Binding("DiscoveredCameraDevices") { Mode = global::Avalonia.Data.BindingMode.OneWay });
                    // TwoWay pushes a user's click into SelectedDevice, and it also highlights the
                    // matching row when the view model sets SelectedDevice itself.
                    __control2.Bind(global::Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty, new global::Avalonia.Data.Binding("SelectedDevice") { Mode = global::Avalonia.Data.BindingMode.TwoWay });
                    // The ListBox is taken out of the tab order while the style below makes each
                    // ListBoxItem a tab stop, so Tab moves between the camera entries rather than
                    // stopping on the list container.
                    __control2.IsTabStop = false;
                    {
                        var __style = new global::Avalonia.Styling.Style
                        {
                            // OfType matches ListBoxItem containers of exactly that type, and
                            // because the style sits in this ListBox's Styles it reaches only this
                            // list's items.
                            Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.ListBoxItem)),
                        };
                        __style.Setters.Add(new global::Avalonia.Styling.Setter
                        {
                            Property = global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty,
                            Value = new global::Avalonia.Thickness(5, 5, 5, 5),
                        });
                        __style.Setters.Add(new global::Avalonia.Styling.Setter
                        {
                            Property = global::Avalonia.Input.InputElement.IsTabStopProperty,
                            Value = true,
                        });
                        __control2.Styles.Add(__style);
                    }
                    // The item visuals come from BuildDiscoveredCameraItemTemplate; this method
                    // sets only the list's bindings and container styling.
                    __control2.ItemTemplate = BuildDiscoveredCameraItemTemplate();
                }
                {
                    var __control2 = new global::Avalonia.Controls.StackPanel
                    {
                        Orientation = global::Avalonia.Layout.Orientation.Horizontal,
                        Spacing = 8,
                        Margin = new global::Avalonia.Thickness(0, 15, 0, 0),
                    };
                    // This USB section repeats the pattern of the discovered section, with its own
                    // searching flag, so the two searches can show progress independently.
                    __control2.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Data.Binding("IsSearchingForUsbCameras"));
                    __parent2.Children.Add(__control2);
                    var __parent3 = __control2;
                    {
                        var __control3 = new global::RalteRex.Gui.Controls.ProgressRing
                        {
                            IsIndeterminate = true,
                            Width = 12,
                            Height = 12,
                        };
                        __parent3.Children.Add(__control3);
                    }
                    {
                        var __control3 = new global::Avalonia.Controls.TextBlock
                        {
                            Text = @"Looking for connected cameras...",
                        };
                        __parent3.Children.Add(__control3);
                    }
                }
                {
                    var __control2 = new global::Avalonia.Controls.StackPanel
                    {
                    };
                    __control2.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Data.Binding("!IsSearchingForUsbCameras"));
                    __parent2.Children.Add(__control2);
                    var __parent3 = __control2;
                    {
                        var __control3 = new global::Avalonia.Controls.TextBlock
                        {
                            Margin = new global::Avalonia.Thickness(5, 15, 0, 5),
                            FontWeight = global::Avalonia.Media.FontWeight.SemiBold,
                            Text = @"Connected Cameras (USB):",
                        };
                        __control3.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Data.Binding("!!UsbCameraDeviceViews.Count"));
                        __parent3.Children.Add(__control3);
                    }
                    {
                        var __control3 = new global::Avalonia.Controls.TextBlock
                        {
                            Margin = new global::Avalonia.Thickness(5, 15, 0, 5),
                            FontWeight = global::Avalonia.Media.FontWeight.SemiBold,
                            Text = @"No connected cameras found",
                        };
                        __control3.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Data.Binding("!UsbCameraDeviceViews.Count"));
                        __parent3.Children.Add(__control3);
                    }
                }
                {
                    var __control2 = new global::Avalonia.Controls.ListBox
                    {
                    };
                    __parent2.Children.Add(__control2);
                    __control2.Bind(global::Avalonia.Controls.ItemsControl.ItemsSourceProperty, new global::Avalonia.Data.Binding("UsbCameraDeviceViews") { Mode = global::Avalonia.Data.BindingMode.OneWay });
                    // Unlike the discovered list, this list is hidden when UsbCameraDeviceViews is
                    // empty, which leaves only the "No connected cameras found" message visible.
                    __control2.Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Data.Binding("!!UsbCameraDeviceViews.Count"));
                    // The selection binds to UsbCameraDeviceView, a separate property from
                    // SelectedDevice, so a pick in one list does not write into the other's
                    // property.
                    __control2.Bind(global::Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty, new global::Avalonia.Data.Binding("UsbCameraDeviceView") { Mode = global::Avalonia.Data.BindingMode.TwoWay });
                    __control2.IsTabStop = false;
                    {
                        var __style = new global::Avalonia.Styling.Style
                        {
                        };
                        // Setting the selector after construction has the same effect as the
                        // initializer form at 113.
                        __style.Selector = global::Avalonia.Styling.Selectors.OfType(null, typeof(global::Avalonia.Controls.ListBoxItem));
                        __style.Setters.Add(new global::Avalonia.Styling.Setter
                        {
                            Property = global::Avalonia.Controls.Primitives.TemplatedControl.PaddingProperty,
                            Value = new global::Avalonia.Thickness(5, 5, 5, 5),
                        });
                        __style.Setters.Add(new global::Avalonia.Styling.Setter
                        {
                            Property = global::Avalonia.Input.InputElement.IsTabStopProperty,
                            Value = true,
                        });
                        // A binding used as a setter value is evaluated per ListBoxItem, against
                        // the item's own data context. An entry whose CanSelectUsbCamera is false
                        // is therefore disabled and cannot be selected, while the other entries
                        // stay enabled.
                        __style.Setters.Add(new global::Avalonia.Styling.Setter
                        {
                            Property = global::Avalonia.Input.InputElement.IsEnabledProperty,
                            Value = new global::Avalonia.Data.Binding("CanSelectUsbCamera"),
                        });
                        __control2.Styles.Add(__style);
                    }
                    __control2.ItemTemplate = BuildUsbCameraItemTemplate();
                }
                {
                    var __control2 = new global::Avalonia.Controls.Button
                    {
                    };
                    __parent2.Children.Add(__control2);
                    // The button runs AddManuallyCommand when clicked, and its enabled state
                    // follows that command's CanExecute.
                    __control2.Bind(global::Avalonia.Controls.Button.CommandProperty, new global::Avalonia.Data.Binding("AddManuallyCommand"));
                    __control2.Margin = new global::Avalonia.Thickness(0, 20, 0, 0);
                    {
                        var __control3 = new global::Avalonia.Controls.TextBlock
                        {
                            Text = @"Add manually",
                            FontWeight = global::Avalonia.Media.FontWeight.Bold,
                        };
                        // A TextBlock is used as Content instead of a plain string so the caption
                        // can be bold.
                        __control2.Content = __control3;
                    }
                }
            }
        }
        // The grid is returned rather than assigned here, so the caller decides where the finished
        // tree is attached.
        return __root;
    }
}
