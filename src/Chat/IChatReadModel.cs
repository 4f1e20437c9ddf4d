/*
 * Read-side queries for chat sessions: one by id, an observable collection per repository, and
 * recorded tool invocations, optionally narrowed by tool name.
 */
using EvraNix.Ide.Git;
using EvraNix.Observable;

namespace EvraNix.Ide.Chat;

public interface IChatReadModel
{
    ChatSession GetSession(ChatId chatId);
    ObservableCollection<ChatSession> GetSessionsForRepository(GitRepositoryId repositoryId);
    IReadOnlyList<ToolInvocationInfo> GetToolInvocations(string? toolName = null);
}
