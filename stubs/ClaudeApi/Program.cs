// Stand-in for the Claude (Anthropic Messages) API, used for tests and local runs instead of the real service.
// POST /v1/messages answers in the documented form (one JSON message, or server-sent events when "stream": true),
// and every answer is computed from the request: tool results are quoted, "/tool NAME {json}" calls a tool the
// request offers, a system prompt asking to name the conversation gets a short name, anything else is echoed.
// Start: dotnet run --project stubs/ClaudeApi -- --urls http://127.0.0.1:5199
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5199");
var json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var app = builder.Build();
app.Use(async (ctx, next) => // a field of the wrong JSON kind answers 400 like the real service, not 500
{
    try { await next(ctx); }
    catch (Exception e) when (!ctx.Response.HasStarted && e is InvalidOperationException or FormatException)
    { await Error(ctx, json, 400, "invalid_request_error", "Malformed request: " + e.Message); }
});

app.MapPost("/v1/messages", async (HttpContext ctx) =>
{
    if (string.IsNullOrWhiteSpace(ctx.Request.Headers["x-api-key"]))
    { await Error(ctx, json, 401, "authentication_error", "x-api-key header is required"); return; }
    JsonObject? req = null;
    try { req = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject; } catch (JsonException) { }
    if (req is null) { await Error(ctx, json, 400, "invalid_request_error", "The request body is not valid JSON."); return; }
    string? missing = req["model"] is null ? "model" : req["max_tokens"] is null ? "max_tokens"
        : req["messages"] is not JsonArray { Count: > 0 } ? "messages" : null;
    if (missing is not null) { await Error(ctx, json, 400, "invalid_request_error", $"{missing}: Field required"); return; }

    var messages = req["messages"]!.AsArray();
    string model = req["model"]!.ToString(), system = Text(req["system"]);
    var lastUser = Blocks(messages.LastOrDefault(m => (string?)m?["role"] == "user")?["content"]);
    string userText = string.Join("\n", lastUser.Where(b => Type(b) == "text").Select(b => (string?)b["text"]));
    int inputTokens = Words(system) + messages.Sum(m => Blocks(m?["content"]).Sum(b => Words(BlockText(b))));

    string? reply = null, toolName = null;
    JsonObject? toolInput = null;
    var results = lastUser.Where(b => Type(b) == "tool_result").ToList();
    var call = Regex.Match(userText.Trim(), @"^/tool\s+(\S+)\s*(.*)$", RegexOptions.Singleline);
    var tools = (req["tools"] as JsonArray ?? []).Select(t => (string?)t?["name"]).ToHashSet();
    if (results.Count > 0)
        reply = string.Join("\n", results.Select(r =>
            (r["is_error"]?.GetValueKind() == JsonValueKind.True ? "Tool error: " : "Tool result: ") + Text(r["content"])));
    else if (call.Success && tools.Contains(call.Groups[1].Value) && ParseObject(call.Groups[2].Value) is { } input)
        (toolName, toolInput) = (call.Groups[1].Value, input);
    else if (system.Contains("name", StringComparison.OrdinalIgnoreCase) && system.Contains("conversation", StringComparison.OrdinalIgnoreCase))
    {
        var line = (userText + "\n" + system).Split('\n').Select(l => l.Trim())
            .FirstOrDefault(l => l.StartsWith("User:", StringComparison.Ordinal))?[5..] ?? userText;
        reply = string.Join(" ", line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Take(6));
    }
    else
    {
        var attached = system.Split('\n').Where(l => l.StartsWith("### ")).Select(l => l[4..].Trim()).ToList();
        reply = "You said: " + userText + (attached.Count > 0 ? "\nAttached: " + string.Join(", ", attached) : "");
    }

    string inputJson = toolInput?.ToJsonString(json) ?? "{}", toolId = "toolu_" + Guid.NewGuid().ToString("N")[..24];
    int outputTokens = Words(toolName is null ? reply : inputJson);
    string stopReason = toolName is null ? "end_turn" : "tool_use", msgId = "msg_" + Guid.NewGuid().ToString("N")[..24];
    JsonObject Block(bool started) => toolName is null
        ? new() { ["type"] = "text", ["text"] = started ? "" : reply }
        : new() // the official .NET client (Anthropic 12.8.0) does not recognise a tool_use block without "caller"
        {
            ["type"] = "tool_use", ["id"] = toolId, ["name"] = toolName, ["input"] = JsonNode.Parse(started ? "{}" : inputJson),
            ["caller"] = new JsonObject { ["type"] = "direct" },
        };
    JsonObject Usage(int output) => new() { ["input_tokens"] = inputTokens, ["output_tokens"] = output };
    JsonObject Message(bool started) => new()
    {
        ["id"] = msgId, ["type"] = "message", ["role"] = "assistant", ["model"] = model,
        ["content"] = started ? new JsonArray() : new JsonArray(Block(false)),
        ["stop_reason"] = started ? null : stopReason, ["stop_sequence"] = null, ["usage"] = Usage(started ? 1 : outputTokens),
    };

    ctx.Response.Headers["request-id"] = "req_" + Guid.NewGuid().ToString("N")[..24];
    if (req["stream"]?.GetValueKind() != JsonValueKind.True) { await ctx.Response.WriteAsJsonAsync(Message(false), json); return; }

    ctx.Response.ContentType = "text/event-stream";
    ctx.Response.Headers.CacheControl = "no-cache";
    async Task Send(string name, params (string Key, JsonNode? Value)[] fields)
    {
        var data = new JsonObject { ["type"] = name };
        foreach (var (key, value) in fields) data[key] = value;
        await ctx.Response.WriteAsync($"event: {name}\ndata: {data.ToJsonString(json)}\n\n");
        await ctx.Response.Body.FlushAsync();
    }
    await Send("message_start", ("message", Message(true)));
    await Send("ping");
    await Send("content_block_start", ("index", 0), ("content_block", Block(true)));
    var pieces = toolName is null
        ? Regex.Matches(reply!, @"\S+\s*|\s+").Select(m => m.Value)
        : inputJson.Chunk(8).Select(c => new string(c));
    foreach (var piece in pieces)
        await Send("content_block_delta", ("index", 0), ("delta", toolName is null
            ? new JsonObject { ["type"] = "text_delta", ["text"] = piece }
            : new JsonObject { ["type"] = "input_json_delta", ["partial_json"] = piece }));
    await Send("content_block_stop", ("index", 0));
    await Send("message_delta", ("delta", new JsonObject { ["stop_reason"] = stopReason, ["stop_sequence"] = null }),
        ("usage", Usage(outputTokens)));
    await Send("message_stop");
});
app.MapFallback((HttpContext ctx) => Error(ctx, json, 404, "not_found_error", $"{ctx.Request.Method} {ctx.Request.Path} is not served here"));
app.Run();

static Task Error(HttpContext ctx, JsonSerializerOptions json, int status, string type, string message)
{
    ctx.Response.StatusCode = status;
    return ctx.Response.WriteAsJsonAsync(new JsonObject
    {
        ["type"] = "error", ["error"] = new JsonObject { ["type"] = type, ["message"] = message },
    }, json);
}
static string? Type(JsonObject b) => (string?)b["type"];
static List<JsonObject> Blocks(JsonNode? content) => content switch
{
    JsonArray a => a.OfType<JsonObject>().ToList(),
    JsonValue v when v.GetValueKind() == JsonValueKind.String => [new() { ["type"] = "text", ["text"] = (string?)v }],
    _ => [],
};
static string BlockText(JsonObject b) => Type(b) switch
{
    "text" => (string?)b["text"] ?? "",
    "tool_result" => Text(b["content"]),
    "tool_use" => b["input"]?.ToJsonString() ?? "",
    _ => "",
};
static string Text(JsonNode? content) => string.Join("\n", Blocks(content).Select(BlockText));
static int Words(string? text) => text?.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length ?? 0;
static JsonObject? ParseObject(string json)
{
    if (string.IsNullOrWhiteSpace(json)) return new JsonObject();
    try { return JsonNode.Parse(json) as JsonObject; } catch (JsonException) { return null; }
}
