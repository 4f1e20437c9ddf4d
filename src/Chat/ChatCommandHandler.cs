/*
 * Turns chat commands into events appended to the stream of the given ChatId through the plumber
 * instance. Each command has a public Handle method that does the work. The typed Execute methods
 * wrap Handle and return null, and the untyped Execute picks one of them by the command's runtime
 * type. Stop and cancel commands first cancel in-memory work in the chat processor and then record
 * the outcome. A static registration method adds the handler to dependency injection, with one
 * validator decorator per command type.
 */
using MicroPlumberd;
using MicroPlumberd.Services;
using EvraNix.Ide.Repositories;
using Microsoft.Extensions.DependencyInjection;

namespace EvraNix.Ide.Chat;

[CommandHandler]
public class ChatCommandHandler(
    IPlumberInstance plumber,
    GitRepositoryReadModel repositoryReadModel,
    ChatReadModel chatReadModel,
    ChatProcessor chatProcessor) :
    IServiceTypeRegister,
    ICommandHandler<ChatId, SendChatMessage>,
    ICommandHandler<SendChatMessage>,
    ICommandHandler,
    ICommandHandler<ChatId, ClearChatSession>,
    ICommandHandler<ClearChatSession>,
    ICommandHandler<ChatId, StopChatResponse>,
    ICommandHandler<StopChatResponse>,
    ICommandHandler<ChatId, RenameChatSession>,
    ICommandHandler<RenameChatSession>,
    ICommandHandler<ChatId, CancelChatInteractions>,
    ICommandHandler<CancelChatInteractions>
{
    public async Task Handle(ChatId id, SendChatMessage cmd)
    {
        // If this is the first message, emit session started event
        var session = chatReadModel.GetSession(id);
        // GetSession must return a non-null session even for a new chat, because its Messages are
        // read directly. An empty message list is what marks this send as the chat's first.
        if (session.Messages.Count == 0)
        {
            // The repository may be missing from the read model. In that case the name, branch and
            // commit are stored as empty strings rather than null.
            var repo = repositoryReadModel.GetById(cmd.RepositoryId);
            // The started event is appended before ChatMessageSent on the same stream, so a new
            // chat's stream always opens with its session context.
            await plumber.AppendEvent(new ChatSessionStarted
            {
                RepositoryId = cmd.RepositoryId,
                RepositoryName = repo?.Name ?? string.Empty,
                Branch = repo?.CurrentBranch ?? string.Empty,
                CommitHash = repo?.CurrentCommit ?? string.Empty,
                StartedAt = DateTime.UtcNow
            }, id);
        }

        // Append the user message event
        await plumber.AppendEvent(new ChatMessageSent
        {
            MessageId = Guid.NewGuid(),
            Content = cmd.Content,
            AttachedFilePaths = cmd.AttachedFilePaths,
            SentAt = DateTime.UtcNow
        }, id);
    }

    public async Task Handle(ChatId id, ClearChatSession cmd)
    {
        await plumber.AppendEvent(new ChatSessionCleared
        {
            ClearedAt = DateTime.UtcNow
        }, id);
    }

    /// <summary>
    /// The tuple returned by CancelInteractions is discarded here. The failure event is recorded
    /// for cmd.ResponseId whatever the processor actually cancelled.
    /// </summary>
    public async Task Handle(ChatId id, StopChatResponse cmd)
    {
        // Cancel all pending interactions (active response + queued messages)
        chatProcessor.CancelInteractions(id);

        // Emit ChatResponseFailed with "Response cancelled by user" message
        await plumber.AppendEvent(new ChatResponseFailed
        {
            ResponseId = cmd.ResponseId,
            ErrorMessage = "Response cancelled by user",
            FailedAt = DateTime.UtcNow
        }, id);
    }

    public async Task Handle(ChatId id, RenameChatSession cmd)
    {
        await plumber.AppendEvent(new ChatRenamed
        {
            Name = cmd.Name,
            RenamedAt = DateTime.UtcNow
        }, id);
    }

    public async Task Handle(ChatId id, CancelChatInteractions cmd)
    {
        // The processor reports how many queued messages it dropped and which response was active.
        // The event stores exactly those values, so they reflect the state at the moment of
        // cancellation.
        var (pendingCount, activeResponseId) = chatProcessor.CancelInteractions(id);

        await plumber.AppendEvent(new ChatInteractionsCanceled
        {
            PendingMessagesCanceled = pendingCount,
            ActiveResponseId = activeResponseId,
            CanceledAt = DateTime.UtcNow
        }, id);
    }

    /// <summary>
    /// These explicit implementations return null because no command here produces a result,
    /// matching the empty _returnTypes list.
    /// </summary>
    async Task<object?> ICommandHandler<ChatId, SendChatMessage>.Execute(ChatId id, SendChatMessage cmd)
    {
        await Handle(id, cmd);
        return null;
    }

    async Task<object?> ICommandHandler<ChatId, ClearChatSession>.Execute(ChatId id, ClearChatSession cmd)
    {
        await Handle(id, cmd);
        return null;
    }

    async Task<object?> ICommandHandler<ChatId, StopChatResponse>.Execute(ChatId id, StopChatResponse cmd)
    {
        await Handle(id, cmd);
        return null;
    }

    async Task<object?> ICommandHandler<ChatId, RenameChatSession>.Execute(ChatId id, RenameChatSession cmd)
    {
        await Handle(id, cmd);
        return null;
    }

    async Task<object?> ICommandHandler<ChatId, CancelChatInteractions>.Execute(ChatId id, CancelChatInteractions cmd)
    {
        await Handle(id, cmd);
        return null;
    }

    /// <summary>
    /// A command type not listed in the switch falls to the default arm and returns null without
    /// raising an error.
    /// </summary>
    public async Task<object?> Execute(string id, object command)
    {
        return command switch
        {
            SendChatMessage cmd => await ((ICommandHandler<SendChatMessage>)this).Execute(id, cmd),
            ClearChatSession cmd => await ((ICommandHandler<ClearChatSession>)this).Execute(id, cmd),
            StopChatResponse cmd => await ((ICommandHandler<StopChatResponse>)this).Execute(id, cmd),
            RenameChatSession cmd => await ((ICommandHandler<RenameChatSession>)this).Execute(id, cmd),
            CancelChatInteractions cmd => await ((ICommandHandler<CancelChatInteractions>)this).Execute(id, cmd),
            _ => null
        };
    }

    static IServiceCollection IServiceTypeRegister.RegisterHandlers(IServiceCollection services, bool scoped)
    {
        // When scoped, each interface gets its own AddScoped registration. Resolving two different
        // command interfaces in one scope therefore builds two separate ChatCommandHandler
        // instances.
        if (scoped)
        {
            services.AddScoped<ICommandHandler<SendChatMessage>, ChatCommandHandler>();
            // Decorate wraps the registration made on the line above it, so each Decorate call
            // must stay after its matching Add call.
            services.Decorate<ICommandHandler<SendChatMessage>, CommandHandlerAttributeValidator<SendChatMessage>>();
            services.AddScoped<ICommandHandler<ClearChatSession>, ChatCommandHandler>();
            services.Decorate<ICommandHandler<ClearChatSession>, CommandHandlerAttributeValidator<ClearChatSession>>();
            services.AddScoped<ICommandHandler<StopChatResponse>, ChatCommandHandler>();
            services.Decorate<ICommandHandler<StopChatResponse>, CommandHandlerAttributeValidator<StopChatResponse>>();
            services.AddScoped<ICommandHandler<RenameChatSession>, ChatCommandHandler>();
            services.Decorate<ICommandHandler<RenameChatSession>, CommandHandlerAttributeValidator<RenameChatSession>>();
            services.AddScoped<ICommandHandler<CancelChatInteractions>, ChatCommandHandler>();
            services.Decorate<ICommandHandler<CancelChatInteractions>, CommandHandlerAttributeValidator<CancelChatInteractions>>();
        }
        else
        {
            // When not scoped, one singleton ChatCommandHandler is registered. All five interfaces
            // resolve to that same instance through factory lambdas, so its injected dependencies
            // are shared for the whole application lifetime.
            services.AddSingleton<ChatCommandHandler>();
            services.AddSingleton<ICommandHandler<SendChatMessage>>(sp => sp.GetRequiredService<ChatCommandHandler>());
            services.Decorate<ICommandHandler<SendChatMessage>, CommandHandlerAttributeValidator<SendChatMessage>>();
            services.AddSingleton<ICommandHandler<ClearChatSession>>(sp => sp.GetRequiredService<ChatCommandHandler>());
            services.Decorate<ICommandHandler<ClearChatSession>, CommandHandlerAttributeValidator<ClearChatSession>>();
            services.AddSingleton<ICommandHandler<StopChatResponse>>(sp => sp.GetRequiredService<ChatCommandHandler>());
            services.Decorate<ICommandHandler<StopChatResponse>, CommandHandlerAttributeValidator<StopChatResponse>>();
            services.AddSingleton<ICommandHandler<RenameChatSession>>(sp => sp.GetRequiredService<ChatCommandHandler>());
            services.Decorate<ICommandHandler<RenameChatSession>, CommandHandlerAttributeValidator<RenameChatSession>>();
            services.AddSingleton<ICommandHandler<CancelChatInteractions>>(sp => sp.GetRequiredService<ChatCommandHandler>());
            services.Decorate<ICommandHandler<CancelChatInteractions>, CommandHandlerAttributeValidator<CancelChatInteractions>>();
        }
        return services;
    }

    /// <summary>
    /// These static properties expose the arrays below. The order of the command types follows the
    /// switch in Execute, but nothing relies on that order.
    /// </summary>
    static IEnumerable<Type> IServiceTypeRegister.CommandTypes => _commandTypes;

    static IEnumerable<Type> IServiceTypeRegister.ReturnTypes => _returnTypes;
    static IEnumerable<Type> IServiceTypeRegister.FaultTypes => _faultTypes;

    /// <summary>
    /// This list must name exactly the commands the handler dispatches. Adding a command means
    /// updating this list, the switch, both registration branches and the interface list together.
    /// </summary>
    static readonly Type[] _commandTypes = [
        typeof(SendChatMessage),
        typeof(ClearChatSession),
        typeof(StopChatResponse),
        typeof(RenameChatSession),
        typeof(CancelChatInteractions)
    ];
    /// <summary>
    /// The array is empty because every Execute returns null. The fault list below is empty too,
    /// since no command declares a fault type.
    /// </summary>
    static readonly Type[] _returnTypes = [
    ];
    static readonly Type[] _faultTypes = [
    ];
}
