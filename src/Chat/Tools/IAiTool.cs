/*
 * Contract for a chat tool that exposes itself as one AIFunction.
 */
using Microsoft.Extensions.AI;

namespace EvraNix.Ide.Chat.Tools;

public interface IAiTool
{
    AIFunction GetFunction();
}
