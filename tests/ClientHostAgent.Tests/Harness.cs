using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using System.Text.Json;

// El servidor sustituto (stubs/RemoteSupport) en un puerto libre de loopback
public sealed class StubServer : IDisposable
{
    private readonly Process _process;

    public StubServer() : this(null) { }

    internal StubServer(string? token)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", ".."));
        var dll = Path.Combine(root, "stubs", "RemoteSupport", "bin", "Debug", "net10.0", "RemoteSupport.dll");
        var args = $"\"{dll}\" server --urls http://127.0.0.1:{Port}" + (token == null ? "" : " --token " + token);
        _process = Process.Start(new ProcessStartInfo("dotnet", args) { UseShellExecute = false, RedirectStandardOutput = true })!;
        using var http = new HttpClient();
        Assert.True(Ui.Until(() =>
        {
            try { return http.GetAsync($"http://127.0.0.1:{Port}/").Wait(1000); }
            catch { return false; }
        }, 30), "el servidor sustituto no arrancó");
    }

    public int Port { get; }
    public string WsUrl => $"ws://127.0.0.1:{Port}/remote-ws";

    public void Dispose()
    {
        try { _process.Kill(); } catch { }
    }
}

[CollectionDefinition("servidor")]
public class ServerCollection : ICollectionFixture<StubServer> { }

// La prueba hace de host: se registra con su PIN, envía mensajes y lee lo que le llega del visor
public sealed class FakeHost : IDisposable
{
    private readonly ClientWebSocket _ws = new();
    private readonly List<JsonElement> _received = new();

    public FakeHost(StubServer server, string pin, string device = "PC-PRUEBA", string clientName = "Cliente Prueba")
    {
        Task.Run(() => _ws.ConnectAsync(new Uri(server.WsUrl), CancellationToken.None)).Wait();
        Send(new { type = "register", role = "host", pin, deviceName = device, clientCode = "C-" + pin, clientName, expiresAt = "2027-06-30T08:30:00" });
        Task.Run(ReceiveLoop);
    }

    public void Send(object message)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message));
        Task.Run(() => _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None)).Wait();
    }

    // El siguiente mensaje recibido que cumple la condición, o null si no llega a tiempo
    public JsonElement? Next(Func<JsonElement, bool> match, double seconds = 5)
    {
        JsonElement? found = null;
        Ui.Until(() =>
        {
            lock (_received)
            {
                var i = _received.FindIndex(m => match(m));
                if (i < 0) return false;
                found = _received[i];
                _received.RemoveAt(i);
                return true;
            }
        }, seconds);
        return found;
    }

    public JsonElement? NextInput(params string[] actions) =>
        Next(m => Str(m, "type") == "input" && actions.Contains(Str(m, "action")));

    public static string? Str(JsonElement? m, string name) =>
        m is { } e && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private async Task ReceiveLoop()
    {
        var buffer = new byte[64 * 1024];
        using var ms = new MemoryStream();
        while (_ws.State == WebSocketState.Open)
        {
            var result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) return;
            ms.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            var message = JsonDocument.Parse(ms.ToArray()).RootElement.Clone();
            ms.SetLength(0);
            lock (_received) _received.Add(message);
        }
    }

    public void Dispose()
    {
        try { _ws.Abort(); } catch { }
    }
}

internal static class Ui
{
    // Procesa los eventos de la interfaz hasta que se cumple la condición o pasa el tiempo
    public static bool Until(Func<bool> condition, double seconds = 5)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            Application.DoEvents();
            if (condition()) return true;
            if (DateTime.UtcNow > end) return false;
            Thread.Sleep(10);
        }
    }

    public static IEnumerable<Control> All(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (var nested in All(child)) yield return nested;
        }
    }
}

// Base de las pruebas: el visor creado como lo crea Program, con sus controles a mano
[Collection("servidor")]
public abstract class ViewerTest : IDisposable
{
    protected readonly StubServer Server;
    protected readonly List<string> Statuses = new();
    protected ViewerForm Form = null!;
    protected Label Status = null!;
    private readonly List<IDisposable> _owned = new();

    protected ViewerTest(StubServer server)
    {
        Server = server;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
    }

    protected static string NewPin() => new Random().Next(100000, 999999).ToString();

    protected FakeHost Host(string pin, string device = "PC-PRUEBA", string clientName = "Cliente Prueba", StubServer? server = null)
    {
        var host = new FakeHost(server ?? Server, pin, device, clientName);
        _owned.Add(host);
        return host;
    }

    protected void Open(string pin, StubServer? server = null, Action? beforeShow = null)
    {
        Form = new ViewerForm(new[] { "--server", (server ?? Server).WsUrl, "--pin", pin });
        Status = Find<Label>(l => l.Text == "Sin conectar");
        Status.TextChanged += (_, __) => Statuses.Add(Status.Text);
        beforeShow?.Invoke();
        Form.Show();
        Application.DoEvents();
    }

    // Abre el visor con un host de PIN nuevo y se conecta a él
    protected FakeHost Connect()
    {
        var pin = NewPin();
        var host = Host(pin);
        Open(pin);
        Click("Conectar");
        Assert.NotNull(host.Next(m => FakeHost.Str(m, "type") == "register" && FakeHost.Str(m, "role") == "viewer"));
        Assert.True(Ui.Until(() => Statuses.Contains("Conectado")));
        return host;
    }

    protected T Find<T>(Func<T, bool> match) where T : Control => Ui.All(Form).OfType<T>().First(match);
    protected Button Button(string text) => Find<Button>(b => b.Text == text);
    protected TextBox HintBox(string hint) => Find<TextBox>(b => b.Controls.OfType<Label>().Any(l => l.Text == hint));
    protected PictureBox Screen => Find<PictureBox>(_ => true);
    protected void Click(string text) => Button(text).PerformClick();

    protected static string Frame(int width, int height)
    {
        using var bmp = new Bitmap(width, height);
        using var ms = new MemoryStream();
        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
        return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
    }

    protected static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // Ratón sobre la imagen, como lo genera WinForms
    protected void Mouse(string handler, int x, int y) =>
        typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(Screen, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });

    // Una tecla sobre el control con el foco, como la genera WinForms (pasa antes por la vista previa del formulario)
    protected static void Key(Control focused, Keys key, char typed)
    {
        var process = typeof(Control).GetMethod("ProcessKeyMessage", BindingFlags.NonPublic | BindingFlags.Instance)!;
        foreach (var (msg, wParam) in new[] { (0x100, (int)key), (0x102, typed), (0x101, (int)key) })
            process.Invoke(focused, new object[] { Message.Create(focused.Handle, msg, (IntPtr)wParam, IntPtr.Zero) });
    }

    public void Dispose()
    {
        Form?.Close();
        Form?.Dispose();
        Application.DoEvents();
        Control.CheckForIllegalCrossThreadCalls = false;
        foreach (var owned in _owned) owned.Dispose();
    }
}
