/*
 * Hands the host's lifecycle to ChatProcessor: StartAsync and StopAsync each forward the host's
 * cancellation token and return the processor's own task unchanged.
 */
using Microsoft.Extensions.Hosting;

namespace EvraNix.Ide.Chat;

/// <summary>
/// Background service that starts the ChatProcessor when IDE starts.
/// </summary>
public class ChatProcessorStarter : IHostedService
{
    private ChatProcessor _processor;

    public ChatProcessorStarter(ChatProcessor processor)
    {
        _processor = processor;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        return _processor.StartAsync(cancellationToken);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return _processor.StopAsync(cancellationToken);
    }
}
