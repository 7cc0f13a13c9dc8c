/*
 * Signature for handlers called with the sender and its arguments once a dialog has opened.
 */
using Avalonia.Interactivity;

namespace RalteRex.Common.Controls.DialogHost;

public delegate void DialogOpenedEventHandler(object sender, DialogOpenedEventArgs eventArgs);
