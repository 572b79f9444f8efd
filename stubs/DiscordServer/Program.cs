// A stand-in for Discord's server, used by the README's start and by the tests. It serves one guild,
// read from guild.json, to one bot. Each line on standard input is a member's action, and each thing
// the bot does is printed as one line on standard output.
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Console;

// Guild state is read once into dictionaries that the gateway, the REST routes and the console
// loop share. Every frame goes out through Dispatch, one at a time.
var guild = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "guild.json")));
string guildId = (string)guild["id"], botId = (string)guild["bot_id"];
var users = guild["members"].AsArray().ToDictionary(m => (string)m["user"]["id"], m => m["user"]);
var channels = guild["channels"].AsArray().ToDictionary(c => (string)c["id"], c => (string)c["name"]);
var voice = guild["voice_states"].AsArray().ToDictionary(v => (string)v["user_id"], v => (string)v["channel_id"]);
var dmRecipients = new Dictionary<string, string>();
long lastId = 1000, sequence = 0;
WebSocket gateway = null;
var sending = new SemaphoreSlim(1);

async Task Dispatch(int op, object data, string type = null)
{
    await sending.WaitAsync();
    try
    {
        var frame = JsonSerializer.SerializeToUtf8Bytes(new { op, d = data, s = type == null ? (long?)null : ++sequence, t = type });
        await gateway.SendAsync(frame, WebSocketMessageType.Text, true, default);
    }
    finally { sending.Release(); }
}

Task SetVoice(string userId, string roomId)
{
    if (roomId == null) voice.Remove(userId); else voice[userId] = roomId;
    return Dispatch(0, new { guild_id = guildId, user_id = userId, channel_id = roomId }, "VOICE_STATE_UPDATE");
}

string Name(string userId) => (string)users[userId]["username"];
string NewId() => Interlocked.Increment(ref lastId).ToString();

var builder = WebApplication.CreateBuilder(args);
// The host's own log goes to standard error, so standard output holds only the bot's actions.
builder.Services.Configure<ConsoleLoggerOptions>(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
var app = builder.Build();
app.UseWebSockets();

app.Map("/gateway", async (HttpContext http) =>
{
    gateway = await http.WebSockets.AcceptWebSocketAsync();
    sequence = 0;
    await Dispatch(10, new { heartbeat_interval = 41250 });
    var buffer = new byte[1 << 16];
    while (true)
    {
        var received = await gateway.ReceiveAsync(buffer, default);
        if (received.MessageType == WebSocketMessageType.Close) break;
        var op = (int)JsonNode.Parse(buffer.AsSpan(0, received.Count))["op"];
        // Heartbeats are acknowledged but never required, whereas Discord closes a connection that
        // stops sending them. A resume (op 6) is always answered with an invalid session that
        // cannot be resumed, so the bot must identify again, while Discord would replay the missed
        // events.
        if (op == 1) await Dispatch(11, null);
        else if (op == 6) await Dispatch(9, false);
        else if (op == 2)
        {
            await Dispatch(0, new { user = users[botId], guilds = new[] { new { id = guildId, unavailable = true } }, private_channels = Array.Empty<object>() }, "READY");
            var guildCreate = guild.DeepClone();
            guildCreate["voice_states"] = JsonSerializer.SerializeToNode(voice.Select(v => new { user_id = v.Key, channel_id = v.Value }));
            await Dispatch(0, guildCreate, "GUILD_CREATE");
        }
    }
});

app.MapPost("/api/v10/users/@me/channels", async (HttpRequest request) =>
{
    var recipient = (string)(await JsonNode.ParseAsync(request.Body))["recipient_id"];
    var id = dmRecipients.FirstOrDefault(d => d.Value == recipient).Key ?? NewId();
    dmRecipients[id] = recipient;
    return Results.Json(new { id, type = 1 });
});

app.MapPost("/api/v10/channels/{channelId}/messages", async (string channelId, HttpRequest request) =>
{
    var content = (string)(await JsonNode.ParseAsync(request.Body))["content"];
    Console.WriteLine(dmRecipients.TryGetValue(channelId, out var recipient) ? $"DM {Name(recipient)} {content}" : $"#{channels[channelId]} {content}");
    return Results.Json(new { id = NewId(), channel_id = channelId, author = users[botId], content });
});

app.MapPatch("/api/v10/guilds/{id}/members/{userId}", async (string userId, HttpRequest request) =>
{
    var roomId = (string)(await JsonNode.ParseAsync(request.Body))["channel_id"];
    Console.WriteLine($"MOVE {Name(userId)} {channels[roomId]}");
    await SetVoice(userId, roomId);
    return Results.NoContent();
});

// "<userId> <channelId> <text>" posts a message; "voice <userId> <roomId>" or "voice <userId> -" moves a member.
_ = Task.Run(async () =>
{
    for (string line; (line = Console.ReadLine()) != null;)
    {
        var words = line.Split(' ', 3);
        if (words[0] == "voice") await SetVoice(words[1], words[2] == "-" ? null : words[2]);
        else await Dispatch(0, new { id = NewId(), channel_id = words[1], guild_id = guildId, author = users[words[0]], content = words[2] }, "MESSAGE_CREATE");
    }
});

app.Run();
