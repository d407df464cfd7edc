// Stand-in for the versus lobby server: lobbies in memory, created and joined over HTTP, played
// over one WebSocket a player. Errors are HTTP 200 with {"error":"…"}, as the plugin reads them.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

WebApplication app = WebApplication.CreateBuilder(args).Build();
app.UseWebSockets();
Dictionary<string, Lobby> lobbies = new();
SemaphoreSlim gate = new(1, 1);

app.MapPost("/api/createlobby", (PlayerRequest request) => Locked(() =>
{
    if (string.IsNullOrEmpty(request.Name)) return Error("The lobby needs a name.");
    if (lobbies.ContainsKey(request.Name)) return Error($"A lobby called {request.Name} already exists.");
    Lobby lobby = new(request.Name, request.Player);
    lobbies[lobby.Name] = lobby;
    return Answer(lobby, lobby.Add(request.Player));
}));

app.MapPost("/api/join", (PlayerRequest request) => Locked(() =>
{
    if (!lobbies.TryGetValue(request.Name, out Lobby? lobby)) return Error($"There is no lobby called {request.Name}.");
    if (lobby.Started) return Error("The match in that lobby has already started.");
    if (lobby.Players.ContainsKey(request.Player)) return Error($"{request.Player} is already in that lobby.");
    JsonObject answer = Answer(lobby, lobby.Add(request.Player));
    answer["players"] = new JsonArray(lobby.Players.Keys.Select(p => (JsonNode)p!).ToArray());
    return answer;
}));

app.Map("/ws/{name}/{player}/{key}", async (HttpContext context, string name, string player, string key) =>
{
    await gate.WaitAsync();
    Player? known = lobbies.TryGetValue(name, out Lobby? lobby) && lobby.Players.TryGetValue(player, out Player? p) && p.Key == key ? p : null;
    gate.Release();
    if (known == null || !context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        return;
    }
    WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
    await Play(lobby!, player, known, socket);
});

app.Run();

JsonObject Error(string error) => new() { ["error"] = error };

JsonObject Answer(Lobby lobby, string key) => new()
{
    ["name"] = lobby.Name,
    ["host"] = lobby.Host,
    ["seed"] = lobby.Seed,
    ["settings"] = JsonSerializer.SerializeToNode(lobby.Settings),
    ["key"] = key,
};

IResult Locked(Func<JsonObject> answer)
{
    gate.Wait();
    try { return Results.Text(answer().ToJsonString(), "application/json"); }
    finally { gate.Release(); }
}

// Runs one player's socket until it closes: a clean close leaves the lobby, a drop keeps the player.
async Task Play(Lobby lobby, string name, Player player, WebSocket socket)
{
    await gate.WaitAsync();
    player.Socket = socket;
    if (!player.Connected) await Send(lobby, new JsonObject { ["type"] = "join", ["player"] = name }, except: name);
    player.Connected = true;
    gate.Release();
    byte[] buffer = new byte[4096];
    while (true)
    {
        using MemoryStream message = new();
        WebSocketReceiveResult result;
        try
        {
            do
            {
                result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                message.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
        }
        catch (WebSocketException)
        {
            await gate.WaitAsync();
            if (player.Socket == socket) player.Socket = null;
            gate.Release();
            return;
        }
        await gate.WaitAsync();
        try
        {
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                lobby.Players.Remove(name);
                if (name == lobby.Host) lobbies.Remove(lobby.Name);
                await Send(lobby, new JsonObject { ["type"] = "leave", ["player"] = name }, except: name);
                return;
            }
            await Handle(lobby, name, JsonNode.Parse(message.ToArray())!.AsObject());
        }
        finally { gate.Release(); }
    }
}

async Task Handle(Lobby lobby, string name, JsonObject packet)
{
    string type = (string?)packet["type"] ?? "";
    string action = (string?)packet["action"] ?? "";
    if (type == "update")
    {
        // "bounce X" goes back to the sender too, as X; any other action goes to the others only.
        bool bounce = action.StartsWith("bounce ");
        if (bounce) action = action.Substring("bounce ".Length);
        await Send(lobby, new JsonObject { ["type"] = "update", ["action"] = action, ["player"] = name }, except: bounce ? null : name);
        if (bounce && action == "level" && ++lobby.Players[name].Levels >= lobby.Settings.levels)
        {
            lobby.Started = false;
            lobby.Seed = Lobby.NewSeed();
            foreach (Player player in lobby.Players.Values) player.Levels = 0;
            await Send(lobby, new JsonObject { ["type"] = "finish", ["winner"] = name, ["newSeed"] = lobby.Seed });
        }
    }
    else if (type == "ready")
        await Send(lobby, new JsonObject { ["type"] = "ready", ["player"] = name }, except: name);
    else if (type == "setting")
    {
        lobby.Apply((string?)packet["setting"] ?? "", (string?)packet["newValue"] ?? "");
        packet["player"] = name;
        await Send(lobby, packet, except: name);
    }
    else if (type == "start")
    {
        lobby.Started = true;
        foreach (Player player in lobby.Players.Values) player.Levels = 0;
        await Send(lobby, new JsonObject { ["type"] = "start", ["player"] = name });
    }
}

// Sends the message to every connected player of the lobby but one; a failed send is a dropped socket.
async Task Send(Lobby lobby, JsonObject message, string? except = null)
{
    byte[] bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
    foreach ((string name, Player player) in lobby.Players)
    {
        if (name == except || player.Socket == null) continue;
        try { await player.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (Exception e) when (e is WebSocketException || e is ObjectDisposedException) { player.Socket = null; }
    }
}

record PlayerRequest(string Name, string Player);

class Player
{
    public string Key = Guid.NewGuid().ToString("N");
    public WebSocket? Socket;
    public bool Connected;
    public int Levels;
}

// The names in Settings are the plugin's GameSettings fields, as the lobby is sent to it.
class Settings
{
    public bool setSeed { get; set; }
    public int levels { get; set; } = 3;
    public bool forfeitOnDeath { get; set; }
    public List<string> levelFilter { get; set; } = new();
    public List<string> enemyFilter { get; set; } = new();
    public bool useMultiplayerItems { get; set; } = true;
}

class Lobby(string name, string host)
{
    public string Name = name, Host = host, Seed = NewSeed();
    public Settings Settings = new();
    public bool Started;
    public Dictionary<string, Player> Players = new();

    public static string NewSeed() => Random.Shared.Next(100000, 1000000).ToString();

    public string Add(string player) => (Players[player] = new Player()).Key;

    // A setting as the plugin sends it: bools as "True"/"False"; a filter entry "V…" removes, any other first character adds.
    public void Apply(string setting, string value)
    {
        switch (setting)
        {
            case "seed": Seed = value; break;
            case "setSeed": Settings.setSeed = value == "True"; break;
            case "forfeitOnDeath": Settings.forfeitOnDeath = value == "True"; break;
            case "multiplayerItems": Settings.useMultiplayerItems = value == "True"; break;
            case "levels": Settings.levels = int.Parse(value); break;
            case "levelFilter": Filter(Settings.levelFilter, value); break;
            case "enemyFilter": Filter(Settings.enemyFilter, value); break;
        }
    }

    private static void Filter(List<string> filter, string value)
    {
        string entry = value.Substring(1);
        if (value.StartsWith('V')) filter.Remove(entry);
        else if (!filter.Contains(entry)) filter.Add(entry);
    }
}
