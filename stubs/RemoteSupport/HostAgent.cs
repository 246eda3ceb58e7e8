// Sustituto del agente host (el equipo remoto): se registra con su PIN, envía su pantalla (dibujada aquí)
// varias veces por segundo, imprime cada mensaje que recibe, guarda los archivos y responde el portapapeles.
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Text.Json.Nodes;

internal static class HostAgent
{
    private const int Width = 320;
    private const int Height = 200;

    public static async Task RunAsync(string[] args)
    {
        var server = Program.Option(args, "--server") ?? "ws://127.0.0.1:8080/remote-ws";
        var pin = Program.Option(args, "--pin") ?? "";
        var clipboard = Program.Option(args, "--clipboard") ?? "";
        var downloads = Program.Option(args, "--downloads") ?? "downloads";
        var sendFile = Program.Option(args, "--send-file");
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri(server), CancellationToken.None);
        var peer = new Peer(socket);
        await peer.SendAsync(new
        {
            type = "register",
            role = "host",
            pin,
            deviceName = Program.Option(args, "--device"),
            clientCode = Program.Option(args, "--client-code"),
            clientName = Program.Option(args, "--client-name"),
            expiresAt = Program.Option(args, "--expires")
        });
        Console.WriteLine($"Host {pin} conectado a {server}");

        double markX = -1, markY = -1;
        _ = Task.Run(async () =>
        {
            for (var n = 0; socket.State == WebSocketState.Open; n++)
            {
                var data = "data:image/bmp;base64," + Convert.ToBase64String(DrawFrame(n, markX, markY));
                await peer.SendAsync(new { type = "frame", data, ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
                await Task.Delay(200);
            }
        });

        while (await peer.ReceiveAsync() is { } text)
        {
            var msg = JsonNode.Parse(text);
            switch ((string?)msg?["type"])
            {
                case "file":
                    var name = Path.GetFileName((string?)msg["name"] ?? "archivo");
                    var dataUrl = (string?)msg["dataUrl"] ?? "";
                    var bytes = Convert.FromBase64String(dataUrl[(dataUrl.IndexOf(',') + 1)..]);
                    Directory.CreateDirectory(downloads);
                    File.WriteAllBytes(Path.Combine(downloads, name), bytes);
                    Console.WriteLine($"file {name} ({bytes.Length} bytes) -> {downloads}");
                    continue;
                case "clipboard":
                    clipboard = (string?)msg["text"] ?? "";
                    break;
                case "clipboardRequest":
                    await peer.SendAsync(new { type = "clipboard", text = clipboard });
                    break;
                case "register" when sendFile != null:
                    var fileUrl = "data:application/octet-stream;base64," + Convert.ToBase64String(File.ReadAllBytes(sendFile));
                    await peer.SendAsync(new { type = "file", name = Path.GetFileName(sendFile), dataUrl = fileUrl });
                    break;
                case "input" when msg["x"] != null && msg["y"] != null:
                    markX = (double)msg["x"]!;
                    markY = (double)msg["y"]!;
                    break;
            }
            Console.WriteLine(text);
        }
    }

    // BMP de 24 bits sin compresión escrito a mano: fondo azul, una barra que avanza y la marca del último ratón
    private static byte[] DrawFrame(int n, double markX, double markY)
    {
        const int stride = Width * 3;
        var bmp = new byte[54 + stride * Height];
        bmp[0] = (byte)'B';
        bmp[1] = (byte)'M';
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(2), bmp.Length);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(10), 54);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(14), 40);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(18), Width);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(22), Height);
        BinaryPrimitives.WriteInt16LittleEndian(bmp.AsSpan(26), 1);
        BinaryPrimitives.WriteInt16LittleEndian(bmp.AsSpan(28), 24);
        BinaryPrimitives.WriteInt32LittleEndian(bmp.AsSpan(34), stride * Height);

        var bar = n * 4 % Width;
        int mx = (int)(markX * Width), my = (int)(markY * Height);
        for (var y = 0; y < Height; y++)
        {
            for (var x = 0; x < Width; x++)
            {
                var (r, g, b) = Math.Abs(x - mx) <= 4 && Math.Abs(y - my) <= 4 ? (239, 68, 68)
                    : x >= bar && x < bar + 8 ? (255, 255, 255)
                    : (30, 64, 175);
                var p = 54 + (Height - 1 - y) * stride + x * 3;
                bmp[p] = (byte)b;
                bmp[p + 1] = (byte)g;
                bmp[p + 2] = (byte)r;
            }
        }
        return bmp;
    }
}
