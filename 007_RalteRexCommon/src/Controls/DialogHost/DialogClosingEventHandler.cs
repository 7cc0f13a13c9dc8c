/*
 * Signature for handlers called with the sender and its arguments when a dialog closes.
 */
using Avalonia.Interactivity;

namespace RalteRex.Common.Controls.DialogHost;
public delegate void DialogClosingEventHandler(object sender, DialogClosingEventArgs eventArgs);
