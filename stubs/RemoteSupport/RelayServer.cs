// Sustituto del servidor de soporte remoto: relay de WebSocket en /remote-ws entre el host y los visores de
// cada PIN, y GET /api/remote-support/sessions con los hosts que se han registrado.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json.Nodes;

internal static class RelayServer
{
    private sealed class HostRecord
    {
        public Peer? Peer;
        public string? DeviceName, ClientCode, ClientName, ExpiresAt;
        public long LastSeen;
    }

    private static readonly ConcurrentDictionary<string, HostRecord> Hosts = new();
    private static readonly ConcurrentDictionary<Peer, string> Viewers = new();

    public static async Task RunAsync(string[] args)
    {
        var token = Program.Option(args, "--token");
        var urls = Program.Option(args, "--urls") ?? "http://127.0.0.1:8080";
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(urls);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.UseWebSockets();
        app.MapGet("/api/remote-support/sessions", (HttpContext ctx) =>
        {
            if (token != null && ctx.Request.Query["token"] != token) return Results.Unauthorized();
            var hosts = Hosts.Select(h => new
            {
                pin = h.Key,
                deviceName = h.Value.DeviceName,
                clientCode = h.Value.ClientCode,
                clientName = h.Value.ClientName,
                expiresAt = h.Value.ExpiresAt,
                lastSeen = h.Value.LastSeen,
                isOnline = h.Value.Peer?.Socket.State == WebSocketState.Open
            });
            return Results.Json(new { hosts });
        });
        app.Map("/remote-ws", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = 400;
                return;
            }
            using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            await ServeAsync(new Peer(socket));
        });
        Console.WriteLine("Servidor escuchando en " + urls);
        await app.RunAsync();
    }

    private static async Task ServeAsync(Peer peer)
    {
        var first = await peer.ReceiveAsync();
        if (first == null) return;
        var register = JsonNode.Parse(first);
        var pin = (string?)register?["pin"] ?? "";
        if ((string?)register?["type"] != "register" || pin.Length == 0) return;

        if ((string?)register["role"] == "host")
        {
            var record = Hosts.GetOrAdd(pin, _ => new HostRecord());
            record.DeviceName = (string?)register["deviceName"];
            record.ClientCode = (string?)register["clientCode"];
            record.ClientName = (string?)register["clientName"];
            record.ExpiresAt = (string?)register["expiresAt"];
            record.LastSeen = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            record.Peer = peer;
            Console.WriteLine($"Host {pin} registrado");
            while (await peer.ReceiveAsync() is { } text)
            {
                record.LastSeen = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                foreach (var viewer in Viewers.Where(v => v.Value == pin)) await viewer.Key.SendAsync(text);
            }
            if (record.Peer == peer) record.Peer = null;
            Console.WriteLine($"Host {pin} desconectado");
        }
        else
        {
            Viewers[peer] = pin;
            Console.WriteLine($"Visor conectado al PIN {pin}");
            var host = Hosts.TryGetValue(pin, out var found) ? found.Peer : null;
            await peer.SendAsync(new { type = "status", message = host != null ? $"Host {pin} conectado" : $"Host {pin} no disponible" });
            var text = first;
            do
            {
                if (Hosts.TryGetValue(pin, out var record) && record.Peer != null) await record.Peer.SendAsync(text);
            }
            while ((text = await peer.ReceiveAsync()) != null);
            Viewers.TryRemove(peer, out _);
        }
    }
}
