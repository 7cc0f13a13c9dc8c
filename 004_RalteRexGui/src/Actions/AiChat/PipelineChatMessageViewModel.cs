/*
 * Immutable chat entry holding its text and whether the user sent it.
 */
namespace RalteRex.Gui.Actions.AiChat;

public class PipelineChatMessageViewModel(bool isUser, string text)
{
    public bool IsUser { get; } = isUser;
    public string Text { get; } = text;
}
