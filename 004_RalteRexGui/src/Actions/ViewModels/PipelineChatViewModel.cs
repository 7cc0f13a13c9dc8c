/*
 * Runs a chat about a camera's pipeline. Send shows the user's prompt at once, passes it with the
 * running conversation to PipelineChatService, and adds the reply as a second message. IsBusy,
 * StatusText and ErrorText report the request's progress to the view. Messages holds what is
 * displayed, while _conversation is the history list handed to the service on each request.
 */
namespace RalteRex.Gui.Actions.ViewModels;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RalteRex.Common.Mvvm;
using RalteRex.Gui.Actions.AiChat;
using RalteRex.Gui.LiveCamera;
using NLog;
using OpenAI.Chat;

public partial class PipelineChatViewModel : ViewModelBase
{
    private static readonly ILogger _logger = LogManager.GetCurrentClassLogger();
    private readonly LiveCameraModel _camera;
    private readonly PipelineChatService _chatService;
    /// <summary>
    /// The same list instance goes to the service on every Send. Only Clear empties it.
    /// </summary>
    private readonly List<ChatMessage> _conversation = [];

    public PipelineChatViewModel(LiveCameraModel camera, PipelineChatService chatService)
    {
        _camera = camera;
        _chatService = chatService;

        // HasMessages is computed, so the view only learns of a change through this explicit
        // notification.
        Messages.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasMessages));
    }

    public delegate PipelineChatViewModel Factory(LiveCameraModel camera);

    public ObservableCollection<PipelineChatMessageViewModel> Messages { get; } = [];

    public bool HasMessages => this.Messages.Count > 0;

    [ObservableProperty] public partial string InputText { get; set; } = string.Empty;

    [ObservableProperty] public partial bool IsBusy { get; set; }

    [ObservableProperty] public partial string? StatusText { get; set; }

    [ObservableProperty] public partial string? ErrorText { get; set; }

    [RelayCommand]
    public async Task Send()
    {
        var prompt = this.InputText.Trim();
        // The input is trimmed first, so whitespace-only text is ignored. While a request runs,
        // further sends are dropped rather than queued.
        if (string.IsNullOrEmpty(prompt) || this.IsBusy)
        {
            return;
        }

        // The input box is emptied and the prompt echoed before the await, so the prompt stays
        // visible even if the request later fails.
        this.InputText = string.Empty;
        this.ErrorText = null;
        this.Messages.Add(new PipelineChatMessageViewModel(true, prompt));

        this.IsBusy = true;
        this.StatusText = "Querying OpenAI...";
        try
        {
            // The callback lets the service update StatusText during the request.
            // ConfigureAwait(true) resumes on the captured context, so Messages is changed on the
            // UI thread.
            var reply = await this._chatService
                .SendAsync(this._camera, this._conversation, prompt, status => this.StatusText = status)
                .ConfigureAwait(true);
            this.Messages.Add(new PipelineChatMessageViewModel(false, reply));
        }
        catch (Exception ex)
        {
            // A failure is logged and shown through ErrorText instead of being thrown. No reply
            // message is added.
            _logger.Warn(ex, "Pipeline chat request failed");
            this.ErrorText = ex.Message;
        }
        finally
        {
            // Runs on success and on failure, so the busy state and status line are always reset.
            this.IsBusy = false;
            this.StatusText = null;
        }
    }

    [RelayCommand]
    public async Task UseSamplePrompt(string prompt)
    {
        // If a request is already running, Send returns early and the sample prompt is left in the
        // input box.
        this.InputText = prompt;
        await this.Send().ConfigureAwait(true);
    }

    public event EventHandler? CloseRequested;

    [RelayCommand]
    public void Close() => this.CloseRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    public void Clear()
    {
        this.Messages.Clear();
        // Both the displayed messages and the history passed to the service are emptied, so the
        // next request gets an empty list.
        this._conversation.Clear();
        this.ErrorText = null;
    }
}
