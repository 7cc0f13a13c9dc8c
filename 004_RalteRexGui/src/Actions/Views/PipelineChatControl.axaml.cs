/*
 * Keeps the chat view scrolled to its newest message and lets Enter send the input. Each
 * data-context change moves the Messages subscription from the old view model to the new one, and
 * every collection change schedules a scroll to the end.
 */
using System;
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Threading;
using RalteRex.Gui.Actions.ViewModels;

namespace RalteRex.Gui.Actions.Views;

public partial class PipelineChatControl : UserControl
{
	private PipelineChatViewModel? _viewModel;

	public PipelineChatControl()
	{
		InitializeComponent();
	}

	protected override void OnDataContextChanged(EventArgs e)
	{
		// Unhooking the previous view model first stops it from still scrolling this control after
		// it is replaced.
		if (_viewModel is not null)
			_viewModel.Messages.CollectionChanged -= MessagesOnCollectionChanged;

		_viewModel = DataContext as PipelineChatViewModel;
		if (_viewModel is not null)
			_viewModel.Messages.CollectionChanged += MessagesOnCollectionChanged;

		base.OnDataContextChanged(e);
	}

	private void MessagesOnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		// Background priority defers the scroll until after layout work, so the new item's size is
		// already counted.
		Dispatcher.UIThread.Post(() => MessagesScrollViewer.ScrollToEnd(), DispatcherPriority.Background);
	}

	private void InputTextBox_KeyDown(object? sender, KeyEventArgs e)
	{
		// Shift+Enter is not handled here, so the TextBox receives it.
		if (e.Key == Key.Enter && !e.KeyModifiers.HasFlag(KeyModifiers.Shift))
		{
			if (DataContext is PipelineChatViewModel viewModel && viewModel.SendCommand.CanExecute(null))
			{
				viewModel.SendCommand.Execute(null);
				// Only marked handled when the command ran.
				e.Handled = true;
			}
		}
	}
}
