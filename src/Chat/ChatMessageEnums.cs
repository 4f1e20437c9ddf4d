/*
 * Enumerations that classify chat messages by sender role, content kind and lifecycle status.
 */
namespace EvraNix.Ide.Chat;

public enum ChatMessageRole
{
    User,
    Assistant
}

public enum ChatMessageKind
{
    Text,
    ToolInvocation
}

public enum ChatMessageStatus
{
    Pending,
    Streaming,
    Completed,
    Failed
}
