// Stand-in for an LLM provider (OpenAI, Azure OpenAI and Ollama HTTP APIs), for tests and local tries.
// Every answer is computed from the request, none is canned:
//  - chat: "Echo: <last user message>" (plus a short note of the system prompt); when the request has
//    tools and the last user message names one, a tool call to it with arguments built from its JSON
//    schema; when the last message is a tool result, a text that contains that result.
//  - embeddings: hashed bag-of-words vectors (lowercase word tokens hashed into N dims, L2-normalised),
//    so texts that share words score high under cosine similarity.
//  - speech: a WAV tone whose length grows with the input text.
// Start: dotnet run --project stubs/LlmServer -- --urls http://127.0.0.1:5199
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// Runs a small ASP.NET Core app that maps OpenAI, Azure OpenAI deployment and Ollama routes onto
// shared handlers. Each handler parses the body with ReadBody and records the model name through
// Seen in the shared models dictionary. It then builds its result with Answer, Embed or the tone
// generator, and writes plain JSON, SSE chunks or NDJSON lines.
var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5199");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var models = new ConcurrentDictionary<string, long>();

// No route checks an API key or Authorization header. The OpenAI and Azure OpenAI services reject
// requests without valid credentials with 401.
app.MapPost("/v1/chat/completions", (HttpContext ctx) => Chat(ctx, null));
app.MapPost("/chat/completions", (HttpContext ctx) => Chat(ctx, null));
app.MapPost("/openai/deployments/{deployment}/chat/completions", (HttpContext ctx, string deployment) => Chat(ctx, deployment));
app.MapPost("/v1/embeddings", (HttpContext ctx) => Embeddings(ctx, null));
app.MapPost("/embeddings", (HttpContext ctx) => Embeddings(ctx, null));
app.MapPost("/openai/deployments/{deployment}/embeddings", (HttpContext ctx, string deployment) => Embeddings(ctx, deployment));
app.MapPost("/v1/audio/speech", (HttpContext ctx) => Speech(ctx, null));
app.MapPost("/openai/deployments/{deployment}/audio/speech", (HttpContext ctx, string deployment) => Speech(ctx, deployment));
// Lists only the model names earlier requests have used, with the time each was first seen, so the
// list is empty after start-up. The OpenAI API lists the models available to the account whether
// or not they were used.
app.MapGet("/v1/models", () => Json(new JsonObject
{
    ["object"] = "list",
    ["data"] = new JsonArray(models.Select(m => (JsonNode)new JsonObject
        { ["id"] = m.Key, ["object"] = "model", ["created"] = m.Value, ["owned_by"] = "llm-stand-in" }).ToArray())
}));
app.MapPost("/api/chat", OllamaChat);
app.MapPost("/api/embed", OllamaEmbed);
app.MapPost("/api/embeddings", OllamaEmbed);
app.MapGet("/api/tags", () => Json(new JsonObject
{
    ["models"] = new JsonArray(models.Keys.Select(m => (JsonNode)new JsonObject { ["name"] = m, ["model"] = m }).ToArray())
}));
app.Run();

// ---------------------------------------------------------------- OpenAI / Azure chat
async Task Chat(HttpContext ctx, string? deployment)
{
    if (await ReadBody(ctx) is not JsonObject req) { await BadRequest(ctx, "request body must be a JSON object"); return; }
    var model = Seen(deployment ?? Str(req["model"]) ?? "llm-stand-in");
    var messages = req["messages"] as JsonArray ?? [];
    var answer = Answer(messages, req["tools"] as JsonArray, Str(req["tool_choice"]) != "none",
        (int?)Num(req["max_completion_tokens"]) ?? (int?)Num(req["max_tokens"]));
    var id = "chatcmpl-" + Guid.NewGuid().ToString("N")[..24];
    var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    var promptTokens = messages.Sum(m => CountTokens(Text(m?["content"])));
    var completionTokens = CountTokens(answer.Text) + answer.Calls.Sum(c => CountTokens(c.Name + c.Arguments.ToJsonString(J.O)));
    JsonObject Usage() => new() { ["prompt_tokens"] = promptTokens, ["completion_tokens"] = completionTokens, ["total_tokens"] = promptTokens + completionTokens };
    JsonArray ToolCalls(bool withIndex) => new(answer.Calls.Select((c, i) =>
    {
        var o = new JsonObject();
        if (withIndex) o["index"] = i;
        o["id"] = c.Id; o["type"] = "function";
        o["function"] = new JsonObject { ["name"] = c.Name, ["arguments"] = c.Arguments.ToJsonString(J.O) };
        return (JsonNode)o;
    }).ToArray());

    if (!Bool(req["stream"], false))
    {
        var message = new JsonObject { ["role"] = "assistant", ["content"] = answer.Calls.Count > 0 ? null : answer.Text };
        if (answer.Calls.Count > 0) message["tool_calls"] = ToolCalls(false);
        await WriteJson(ctx, new JsonObject
        {
            ["id"] = id, ["object"] = "chat.completion", ["created"] = created, ["model"] = model,
            ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = message, ["logprobs"] = null, ["finish_reason"] = answer.Finish }),
            ["usage"] = Usage()
        });
        return;
    }

    StartSse(ctx);
    JsonObject Chunk(JsonObject delta, string? finish) => new()
    {
        ["id"] = id, ["object"] = "chat.completion.chunk", ["created"] = created, ["model"] = model,
        ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta, ["logprobs"] = null, ["finish_reason"] = finish })
    };
    await Sse(ctx, Chunk(new JsonObject { ["role"] = "assistant", ["content"] = "" }, null));
    if (answer.Calls.Count > 0)
        await Sse(ctx, Chunk(new JsonObject { ["tool_calls"] = ToolCalls(true) }, null));
    else
        foreach (var piece in Pieces(answer.Text))
            await Sse(ctx, Chunk(new JsonObject { ["content"] = piece }, null));
    var last = Chunk(new JsonObject(), answer.Finish);
    // Usage rides on the finish chunk of every stream. OpenAI sends usage in a stream only when
    // stream_options.include_usage is set, and then in an extra chunk whose choices array is
    // empty.
    last["usage"] = Usage();
    await Sse(ctx, last);
    await ctx.Response.WriteAsync("data: [DONE]\n\n");
    await ctx.Response.Body.FlushAsync();
}

// ---------------------------------------------------------------- Ollama chat (/api/chat, NDJSON when streaming)
async Task OllamaChat(HttpContext ctx)
{
    if (await ReadBody(ctx) is not JsonObject req) { await BadRequest(ctx, "request body must be a JSON object"); return; }
    var model = Seen(Str(req["model"]) ?? "llm-stand-in");
    var messages = req["messages"] as JsonArray ?? [];
    var answer = Answer(messages, req["tools"] as JsonArray, true, (int?)Num(req["options"]?["num_predict"]));
    var promptTokens = messages.Sum(m => CountTokens(Text(m?["content"])));
    JsonObject Line(string content, bool done)
    {
        var message = new JsonObject { ["role"] = "assistant", ["content"] = content };
        if (done && answer.Calls.Count > 0)
            message["tool_calls"] = new JsonArray(answer.Calls.Select(c => (JsonNode)new JsonObject
                { ["function"] = new JsonObject { ["name"] = c.Name, ["arguments"] = c.Arguments.DeepClone() } }).ToArray());
        var o = new JsonObject { ["model"] = model, ["created_at"] = DateTime.UtcNow.ToString("o"), ["message"] = message, ["done"] = done };
        if (done)
        {
            o["done_reason"] = answer.Finish == "length" ? "length" : "stop";
            // These durations are fixed numbers, whereas Ollama reports measured times in
            // nanoseconds.
            o["total_duration"] = 1000; o["load_duration"] = 0; o["prompt_eval_count"] = promptTokens;
            o["prompt_eval_duration"] = 1; o["eval_count"] = CountTokens(answer.Text); o["eval_duration"] = 1;
        }
        return o;
    }
    if (!Bool(req["stream"], true)) { await WriteJson(ctx, Line(answer.Text, true)); return; }
    ctx.Response.ContentType = "application/x-ndjson";
    foreach (var piece in answer.Calls.Count > 0 ? Enumerable.Empty<string>() : Pieces(answer.Text))
    {
        await ctx.Response.WriteAsync(Line(piece, false).ToJsonString(J.O) + "\n");
        await ctx.Response.Body.FlushAsync();
    }
    await ctx.Response.WriteAsync(Line("", true).ToJsonString(J.O) + "\n");
}

// ---------------------------------------------------------------- the answer, computed from the messages
Reply Answer(JsonArray messages, JsonArray? tools, bool toolsAllowed, int? maxTokens)
{
    var list = messages.OfType<JsonObject>().ToList();
    var system = list.Where(m => Str(m["role"]) is "system" or "developer").Select(m => Text(m["content"])).FirstOrDefault(t => t.Length > 0);
    var trailingTools = list.AsEnumerable().Reverse().TakeWhile(m => Str(m["role"]) == "tool").Reverse().ToList();
    if (trailingTools.Count > 0)
    {
        var names = list.SelectMany(m => m["tool_calls"] as JsonArray ?? []).OfType<JsonObject>()
            .Where(c => Str(c["id"]) is not null)
            .GroupBy(c => Str(c["id"])!).ToDictionary(g => g.Key, g => Str(g.First()["function"]?["name"]));
        var parts = trailingTools.Select(m =>
        {
            var name = Str(m["name"]) ?? Str(m["tool_name"]) ?? (Str(m["tool_call_id"]) is { } tid && names.TryGetValue(tid, out var n) ? n : null);
            return $"{(name is null ? "The tool" : "Tool " + name)} returned: {Text(m["content"])}";
        });
        return Limit(string.Join("\n", parts), maxTokens);
    }
    var lastUser = list.LastOrDefault(m => Str(m["role"]) == "user") ?? list.LastOrDefault();
    var userText = lastUser is null ? "" : Text(lastUser["content"]);
    if (toolsAllowed && tools is not null && lastUser is not null && Str(lastUser["role"]) == "user")
    {
        var calls = new List<(int Pos, ToolCall Call)>();
        foreach (var fn in tools.Select(t => t?["function"] ?? t).OfType<JsonObject>())
        {
            if (Str(fn["name"]) is not { Length: > 0 } name) continue;
            var said = name; // SK names functions "Plugin-Function": the function part alone counts too
            var pos = FindName(userText, said);
            if (pos < 0 && name.LastIndexOfAny(['-', '.']) is var cut and > 0) pos = FindName(userText, said = name[(cut + 1)..]);
            if (pos >= 0) calls.Add((pos, new ToolCall("call_" + Hex(name + userText + calls.Count)[..24], name, Arguments(fn["parameters"] as JsonObject, userText, said))));
        }
        if (calls.Count > 0) return new Reply("", calls.OrderBy(c => c.Pos).Select(c => c.Call).ToList(), "tool_calls");
    }
    var text = "Echo: " + userText;
    if (system is not null) text += $" [system: {(system.Length > 60 ? system[..60].TrimEnd() + "…" : system)}]";
    return Limit(text, maxTokens);
}

static Reply Limit(string text, int? maxTokens)
{
    if (maxTokens is not > 0) return new Reply(text, [], "stop");
    var tokens = Regex.Matches(text, @"\s*(\w+|[^\w\s])");
    if (tokens.Count <= maxTokens) return new Reply(text, [], "stop");
    return new Reply(string.Concat(tokens.Take(maxTokens.Value).Select(t => t.Value)), [], "length");
}

static int FindName(string text, string name)
{
    var m = Regex.Match(text, $@"(?<![\w-]){Regex.Escape(name)}(?![\w-])", RegexOptions.IgnoreCase);
    return m.Success ? m.Index : -1;
}

// Arguments from the function's JSON schema: "param=value" / "param: value" in the message wins,
// else an enum value named in the message, the schema default, or a value taken from the message text.
static JsonObject Arguments(JsonObject? schema, string text, string toolName)
{
    var args = new JsonObject();
    if (schema?["properties"] is not JsonObject props) return args;
    // free text for string params: what follows the tool's name, else the message without the name
    var named = Regex.Match(text, $@"(?<![\w-]){Regex.Escape(toolName)}(?![\w-])", RegexOptions.IgnoreCase);
    var after = named.Success ? text[(named.Index + named.Length)..].Trim(' ', ',', '.', ':', ';', '-', '?', '!') : "";
    var rest = after.Length > 0 ? after
        : Regex.Replace(named.Success ? text.Remove(named.Index, named.Length) : text, @"\s+", " ").Trim(' ', ',', '.', ':', ';', '?', '!');
    var required = (schema["required"] as JsonArray)?.Select(Str).ToHashSet() ?? [];
    foreach (var (name, p) in props)
    {
        var type = p?["type"] is JsonArray ta ? ta.Select(Str).FirstOrDefault(t => t != "null") : Str(p?["type"]) ?? "string";
        var given = Regex.Match(text, $@"(?<![\w-]){Regex.Escape(name)}\s*[=:]\s*(?:""([^""]*)""|'([^']*)'|([^\s,;]+))", RegexOptions.IgnoreCase);
        var value = given.Success ? given.Groups[1].Success ? given.Groups[1].Value : given.Groups[2].Success ? given.Groups[2].Value : given.Groups[3].Value : null;
        var number = Regex.Match(value ?? text, @"-?\d+(\.\d+)?");
        if (p?["enum"] is JsonArray en && en.Count > 0)
            args[name] = (en.FirstOrDefault(e => FindName(value ?? text, e?.ToString() ?? "\0") >= 0) ?? en[0])!.DeepClone();
        else if (value is null && p?["default"] is { } def)
            args[name] = def.DeepClone();
        else if (value is null && !required.Contains(name) && type is not "string")
            continue;
        else args[name] = type switch
        {
            "integer" => number.Success ? (JsonNode)(long)double.Parse(number.Value, System.Globalization.CultureInfo.InvariantCulture) : 0,
            "number" => number.Success ? double.Parse(number.Value, System.Globalization.CultureInfo.InvariantCulture) : 0,
            "boolean" => value is not null ? value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1" || value.Equals("yes", StringComparison.OrdinalIgnoreCase) : true,
            "array" => value is null ? new JsonArray() : new JsonArray(value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(v => (JsonNode)v).ToArray()),
            "object" => new JsonObject(),
            _ => value ?? rest
        };
    }
    return args;
}

// ---------------------------------------------------------------- embeddings
async Task Embeddings(HttpContext ctx, string? deployment)
{
    if (await ReadBody(ctx) is not JsonObject req) { await BadRequest(ctx, "request body must be a JSON object"); return; }
    var model = Seen(deployment ?? Str(req["model"]) ?? "llm-stand-in-embedding");
    var dims = (int?)Num(req["dimensions"]) ?? 1536;
    if (dims is < 1 or > 16384) { await BadRequest(ctx, "dimensions must be between 1 and 16384"); return; }
    var inputs = Inputs(req["input"]);
    var base64 = Str(req["encoding_format"]) == "base64";
    var data = inputs.Select((text, i) =>
    {
        var v = Embed(text, dims);
        JsonNode emb = base64 ? Convert.ToBase64String(v.SelectMany(BitConverter.GetBytes).ToArray()) : new JsonArray(v.Select(x => (JsonNode)x).ToArray());
        return (JsonNode)new JsonObject { ["object"] = "embedding", ["index"] = i, ["embedding"] = emb };
    }).ToArray();
    var tokens = inputs.Sum(CountTokens);
    await WriteJson(ctx, new JsonObject
    {
        ["object"] = "list", ["data"] = new JsonArray(data), ["model"] = model,
        ["usage"] = new JsonObject { ["prompt_tokens"] = tokens, ["total_tokens"] = tokens }
    });
}

async Task OllamaEmbed(HttpContext ctx)
{
    if (await ReadBody(ctx) is not JsonObject req) { await BadRequest(ctx, "request body must be a JSON object"); return; }
    var model = Seen(Str(req["model"]) ?? "llm-stand-in-embedding");
    var dims = (int?)Num(req["dimensions"]) ?? 1536;
    JsonArray Vec(string t) => new(Embed(t, dims).Select(x => (JsonNode)x).ToArray());
    if (req["prompt"] is { } prompt && req["input"] is null) { await WriteJson(ctx, new JsonObject { ["embedding"] = Vec(Text(prompt)) }); return; }
    var inputs = Inputs(req["input"]);
    await WriteJson(ctx, new JsonObject
    {
        ["model"] = model, ["embeddings"] = new JsonArray(inputs.Select(t => (JsonNode)Vec(t)).ToArray()),
        ["total_duration"] = 1000, ["load_duration"] = 0, ["prompt_eval_count"] = inputs.Sum(CountTokens)
    });
}

// Token-ID inputs are not decoded as OpenAI does. Each ID becomes a word such as "t42", so the
// same IDs still hash to the same vector.
static List<string> Inputs(JsonNode? input) => input switch
{
    JsonArray a when a.All(x => x is JsonValue v && v.TryGetValue<long>(out _)) => [string.Join(" ", a.Select(x => "t" + x))],
    JsonArray a => a.Select(x => x is JsonArray toks ? string.Join(" ", toks.Select(t => "t" + t)) : Text(x)).ToList(),
    null => [],
    _ => [Text(input)]
};

static float[] Embed(string text, int dims)
{
    var v = new float[dims];
    foreach (Match m in Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]+"))
    {
        ulong h = 14695981039346656037UL; // FNV-1a 64
        foreach (var b in Encoding.UTF8.GetBytes(m.Value)) h = (h ^ b) * 1099511628211UL;
        v[(int)(h % (ulong)dims)] += (h >> 63) == 0 ? 1f : -1f;
    }
    var norm = MathF.Sqrt(v.Sum(x => x * x));
    if (norm == 0) { v[0] = 1; return v; }
    for (var i = 0; i < dims; i++) v[i] /= norm;
    return v;
}

// ---------------------------------------------------------------- speech: a WAV tone, longer for longer text
async Task Speech(HttpContext ctx, string? deployment)
{
    if (await ReadBody(ctx) is not JsonObject req) { await BadRequest(ctx, "request body must be a JSON object"); return; }
    Seen(deployment ?? Str(req["model"]) ?? "llm-stand-in-tts");
    var input = Str(req["input"]) ?? "";
    if (input.Length == 0) { await BadRequest(ctx, "input is required"); return; }
    var speed = Math.Clamp(Num(req["speed"]) ?? 1.0, 0.25, 4.0);
    const int rate = 16000;
    var seconds = Math.Min(0.2 + 0.06 * input.Length, 30) / speed;
    var samples = (int)(seconds * rate);
    var freq = 220 + BitConverter.ToUInt16(SHA256.HashData(Encoding.UTF8.GetBytes(Str(req["voice"]) ?? "alloy"))) % 440;
    var pcm = new byte[samples * 2];
    for (var i = 0; i < samples; i++)
    {
        var fade = Math.Min(1.0, Math.Min(i, samples - i) / (rate * 0.01));
        BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(Math.Sin(2 * Math.PI * freq * i / rate) * 8000 * fade));
    }
    var format = Str(req["response_format"]) ?? "mp3";
    if (format == "pcm") { ctx.Response.ContentType = "audio/pcm"; await ctx.Response.Body.WriteAsync(pcm); return; }
    using var wav = new MemoryStream();
    using (var w = new BinaryWriter(wav, Encoding.ASCII, true))
    {
        w.Write("RIFF"u8); w.Write(36 + pcm.Length); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(pcm.Length); w.Write(pcm);
    }
    // The body is always WAV (no MP3 encoder here); the content type follows the requested format.
    ctx.Response.ContentType = format switch { "mp3" => "audio/mpeg", "opus" => "audio/opus", "aac" => "audio/aac", "flac" => "audio/flac", _ => "audio/wav" };
    await ctx.Response.Body.WriteAsync(wav.ToArray());
}

// ---------------------------------------------------------------- helpers
string Seen(string model) { models.TryAdd(model, DateTimeOffset.UtcNow.ToUnixTimeSeconds()); return model; }

static async Task<JsonNode?> ReadBody(HttpContext ctx)
{
    try { return await JsonNode.ParseAsync(ctx.Request.Body); } catch (JsonException) { return null; }
}

static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

static bool Bool(JsonNode? n, bool fallback) => n is JsonValue v && v.TryGetValue<bool>(out var b) ? b : fallback;

static double? Num(JsonNode? n) => n is JsonValue v && v.TryGetValue<double>(out var d) ? d : null;

// Message content: a string, or an array of parts ({type:"text", text}); other nodes as JSON.
static string Text(JsonNode? n) => n switch
{
    null => "",
    JsonValue v when v.TryGetValue<string>(out var s) => s,
    JsonArray a => string.Join("\n", a.Select(p => Str(p?["text"]) ?? (p is JsonValue ? Text(p) : "")).Where(t => t.Length > 0)),
    _ => n.ToJsonString(J.O)
};

// Counts each word and punctuation mark as one token, so usage figures differ from OpenAI's
// subword tokenizer counts.
static int CountTokens(string text) => Regex.Count(text, @"\w+|[^\w\s]");

static IEnumerable<string> Pieces(string text) => Regex.Matches(text, @"\s*\S+").Select(m => m.Value);

static string Hex(string s) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

static IResult Json(JsonNode node) => Results.Text(node.ToJsonString(J.O), "application/json");

static Task WriteJson(HttpContext ctx, JsonNode node)
{
    ctx.Response.ContentType = "application/json";
    return ctx.Response.WriteAsync(node.ToJsonString(J.O));
}

static Task BadRequest(HttpContext ctx, string message)
{
    ctx.Response.StatusCode = 400;
    return WriteJson(ctx, new JsonObject { ["error"] = new JsonObject { ["message"] = message, ["type"] = "invalid_request_error", ["code"] = null } });
}

static void StartSse(HttpContext ctx)
{
    ctx.Response.ContentType = "text/event-stream";
    ctx.Response.Headers.CacheControl = "no-cache";
}

static async Task Sse(HttpContext ctx, JsonNode chunk)
{
    await ctx.Response.WriteAsync("data: " + chunk.ToJsonString(J.O) + "\n\n");
    await ctx.Response.Body.FlushAsync();
}

record ToolCall(string Id, string Name, JsonObject Arguments);
record Reply(string Text, List<ToolCall> Calls, string Finish);

static class J { public static readonly JsonSerializerOptions O = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }; }
