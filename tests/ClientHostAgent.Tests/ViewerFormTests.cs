using System.IO;
using System.Text.Json;

// Pruebas del visor contra el servidor sustituto; la prueba hace de host
public class ViewerFormTests : ViewerTest
{
    private static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RemoteViewer");

    public ViewerFormTests(StubServer server) : base(server) { }

    [Fact]
    public void StartsWithServerPinAndRecentPins()
    {
        Directory.CreateDirectory(DataDir);
        File.WriteAllText(Path.Combine(DataDir, "recent_pins.json"), "[\"654321\",\"111222\"]");
        Open("123456");
        Assert.Contains(Ui.All(Form).OfType<TextBox>(), b => b.Text == Server.WsUrl);
        var pinBox = Find<ComboBox>(_ => true);
        Assert.Equal("123456", pinBox.Text);
        Assert.Equal(new object[] { "654321", "111222" }, pinBox.Items.Cast<object>());
        using var secure = new ViewerForm(new[] { "--server", "wss://remote.example/remote-ws" });
        Assert.Contains(Ui.All(secure).OfType<TextBox>(), b => b.Text.StartsWith("wss://remote.example"));
    }

    [Fact]
    public void ListsHostsOnlyWithTheRightToken()
    {
        using var tokenServer = new StubServer("secreto");
        var pin = NewPin();
        Host(pin, "PC-RECEPCION", "Clinica Norte", tokenServer);
        Open(pin, tokenServer, () => HintBox("Token admin (opcional)").Text = "otro");
        var hostList = Find<ListView>(_ => true);
        Assert.True(Ui.Until(() => Statuses.Contains("No se pudo cargar hosts") || Statuses.Contains("Error cargando hosts")));
        Assert.Empty(hostList.Items);

        HintBox("Token admin (opcional)").Text = "secreto";
        Click("Actualizar hosts");
        Assert.True(Ui.Until(() => hostList.Items.Count == 1));
        var row = hostList.Items[0].SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToList();
        Assert.Equal(new[] { pin, "Online", "Ahora", "PC-RECEPCION", "C-" + pin, "Clinica Norte", "2027-06-30 08:30" }, row);
    }

    [Fact]
    public void SearchNarrowsHostsByDeviceOrClientName()
    {
        var pin = NewPin();
        Host(pin, "ALFA-" + pin, "Farmacia Olmo");
        Host(NewPin(), "BETA-" + pin, "Taller Roble");
        Open(pin);
        var hostList = Find<ListView>(_ => true);
        var count = Find<Label>(l => l.Text.EndsWith("host(s)") || l.Text == "0 hosts");
        Assert.True(Ui.Until(() => hostList.Items.Count >= 2));

        HintBox("Buscar host por PIN o nombre...").Text = "alfa-" + pin;
        Assert.Equal(new[] { pin }, hostList.Items.Cast<ListViewItem>().Select(i => i.Text));
        Assert.Equal("1 host(s)", count.Text);
        HintBox("Buscar host por PIN o nombre...").Text = "TALLER ROBLE";
        Assert.Equal("BETA-" + pin, Assert.Single(hostList.Items.Cast<ListViewItem>()).SubItems[3].Text);
    }

    [Fact]
    public void ConnectsByPinAndRemembersIt()
    {
        Open("");
        Click("Conectar");
        Assert.Equal("PIN requerido", Status.Text);
        Form.Dispose();

        Control.CheckForIllegalCrossThreadCalls = true;
        Connect();
        var pinBox = Find<ComboBox>(_ => true);
        Assert.True(Ui.Until(() => pinBox.Items.Count > 0 && Equals(pinBox.Items[0], pinBox.Text)));
        var pins = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(Path.Combine(DataDir, "recent_pins.json")))!;
        Assert.Equal(pinBox.Text, pins[0]);
    }

    [Fact]
    public void ShowsFreshFramesAndStatusButDropsOldFrames()
    {
        var host = Connect();
        host.Send(new { type = "frame", data = Frame(32, 24), ts = Now - 2000 });
        host.Send(new { type = "status", message = "Sesión lista" });
        Assert.True(Ui.Until(() => Status.Text == "Sesión lista"));
        Ui.Until(() => false, 0.5);
        Assert.Null(Screen.Image);

        host.Send(new { type = "frame", data = Frame(64, 48), ts = Now });
        Assert.True(Ui.Until(() => Screen.Image?.Size == new Size(64, 48)));
    }

    [Fact]
    public void SendsMouseOnlyWhileControlIsActive()
    {
        var host = Connect();
        host.Send(new { type = "frame", data = Frame(64, 48), ts = Now });
        Assert.True(Ui.Until(() => Screen.Image != null));

        Mouse("OnMouseDown", Screen.Width / 2, Screen.Height / 2);
        var down = host.NextInput("down", "up");
        Assert.Equal("down", FakeHost.Str(down, "action"));
        Assert.InRange(down!.Value.GetProperty("x").GetDouble(), 0.45, 0.55);
        Assert.InRange(down.Value.GetProperty("y").GetDouble(), 0.45, 0.55);
        Assert.Equal(0, down.Value.GetProperty("button").GetInt32());

        var control = Find<CheckBox>(c => c.Text == "Control activo");
        control.Checked = false;
        Mouse("OnMouseDown", Screen.Width / 2, Screen.Height / 2);
        control.Checked = true;
        Mouse("OnMouseUp", Screen.Width / 2, Screen.Height / 2);
        Assert.Equal("up", FakeHost.Str(host.NextInput("down", "up"), "action"));
    }

    [Fact]
    public void SendsTypedTextAndClearsTheBox()
    {
        Open("1");
        var box = HintBox("Enviar texto...");
        box.Text = "antes";
        Click("Enviar texto");
        Assert.Equal("Conecta primero", Status.Text);
        Form.Dispose();

        var host = Connect();
        box = HintBox("Enviar texto...");
        box.Text = "   ";
        Click("Enviar texto");
        box.Text = "hola mundo";
        Click("Enviar texto");
        Assert.Equal("hola mundo", FakeHost.Str(host.NextInput("text"), "text"));
        Assert.Equal("", box.Text);
    }

    [Fact]
    public void SharesTheClipboardBothWays()
    {
        var host = Connect();
        host.Send(new { type = "clipboard", text = "desde el host" });
        Assert.True(Ui.Until(() => Clipboard.ContainsText() && Clipboard.GetText() == "desde el host"));

        Clipboard.SetText("texto local");
        Click("Pegar");
        Assert.Equal("texto local", FakeHost.Str(host.Next(m => FakeHost.Str(m, "type") == "clipboard"), "text"));
    }

    [Fact]
    public void SendsKeysButNotWhatIsTypedInTheViewerBoxes()
    {
        var host = Connect();
        var box = HintBox("Enviar texto...");
        box.Focus();
        Assert.True(Ui.Until(() => box.Focused));
        Key(box, Keys.A, 'a');
        Screen.Focus();
        Assert.True(Ui.Until(() => !box.Focused));
        Key(Screen, Keys.B, 'b');
        var sent = Enumerable.Range(0, 3).Select(_ => host.NextInput("keydown", "text", "keyup"))
            .Select(m => FakeHost.Str(m, "action") + " " + (FakeHost.Str(m, "key") ?? FakeHost.Str(m, "text")));
        Assert.Equal(new[] { "keydown B", "text b", "keyup B" }, sent);
    }

    [Fact]
    public void SendsCtrlAltDelAsSixKeys()
    {
        var host = Connect();
        Click("Ctrl+Alt+Del");
        var keys = Enumerable.Range(0, 6).Select(_ => host.NextInput("keydown", "keyup"))
            .Select(m => FakeHost.Str(m, "action") + " " + FakeHost.Str(m, "key"));
        Assert.Equal(new[]
        {
            "keydown ControlKey", "keydown Menu", "keydown Delete", "keyup Delete", "keyup Menu", "keyup ControlKey"
        }, keys);
    }

    [Fact]
    public void SavesFilesFromTheHost()
    {
        var host = Connect();
        var name = $"informe-{Guid.NewGuid():N}.bin";
        var bytes = new byte[] { 0, 1, 2, 250, 255 };
        host.Send(new { type = "file", name, dataUrl = "data:application/octet-stream;base64," + Convert.ToBase64String(bytes) });
        var target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RemoteViewer", "Downloads", name);
        Assert.True(Ui.Until(() => File.Exists(target)));
        Assert.True(Ui.Until(() => File.ReadAllBytes(target).SequenceEqual(bytes)));
        File.Delete(target);
    }

    [Fact]
    public void TogglesOneToOneScale()
    {
        var host = Connect();
        host.Send(new { type = "frame", data = Frame(64, 48), ts = Now });
        Assert.True(Ui.Until(() => Screen.Image != null));

        Click("Escala 1:1");
        Assert.Equal(new Size(64, 48), Screen.Size);
        Click("Escala Ajustada");
        Assert.Equal(DockStyle.Fill, Screen.Dock);
        Assert.Equal(PictureBoxSizeMode.Zoom, Screen.SizeMode);
        Assert.Equal("Escala 1:1", Button("Escala 1:1").Text);
    }
}
