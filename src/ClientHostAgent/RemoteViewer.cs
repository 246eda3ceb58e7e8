/*
 * A Windows Forms viewer that connects to a relay server over a WebSocket for a host chosen by
 * PIN. It shows the host's screen frames and forwards local mouse, keyboard, clipboard, text and
 * file input to that host. The Connect button starts ConnectionLoop on a background task; the loop
 * registers as viewer, runs ReceiveLoop and reconnects with backoff until Disconnect clears
 * _shouldReconnect. Incoming frames pass through a one-slot mailbox (EnqueueFrame then
 * ProcessFrameQueue), so only the newest sufficiently recent frame is decoded and shown. Input
 * handlers serialize small JSON objects and hand them to SendMessageAsync, which lets one send run
 * at a time. A host list fetched over HTTP is merged into _knownHosts and shown through a search
 * filter, and recently used PINs persist to a JSON file.
 */
using System.Drawing.Imaging;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

public class ViewerForm : Form
{
    private readonly TextBox _serverBox;
    private readonly ComboBox _pinBox;
    private readonly TextBox _adminTokenBox;
    private readonly Button _connectButton;
    private readonly Label _statusLabel;
    private readonly CheckBox _controlCheck;
    private readonly PictureBox _screen;
    private readonly Panel _screenContainer;
    private readonly Button _sendFileButton;
    private readonly TextBox _sendTextBox;
    private readonly Button _sendTextButton;
    private readonly Button _pasteButton;
    private readonly Button _cadButton;
    private readonly Button _fullscreenButton;
    private readonly Button _scaleButton;
    private readonly ListView _hostList;
    private readonly Button _refreshHostsButton;
    private readonly Label _hostCountLabel;
    private readonly TextBox _hostSearchBox;
    private readonly Button _hostSearchButton;

    /// <summary>
    /// _ws and _cts belong to the current connection attempt. ConnectionLoop creates both per
    /// attempt and nulls them in its finally block, so a null _ws means no socket and every send
    /// path returns early.
    /// </summary>
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Non-null while a connection loop has been started. ConnectAsync checks it together with _ws
    /// to refuse a second loop, and Disconnect clears it.
    /// </summary>
    private Task? _reconnectTask;
    /// <summary>
    /// Volatile because the UI thread clears it in Disconnect while ConnectionLoop reads it on a
    /// pool thread. It is the only condition that keeps the loop reconnecting.
    /// </summary>
    private volatile bool _shouldReconnect = false;
    /// <summary>
    /// Server and PIN are captured when Connect is clicked, so edits to the text boxes during a
    /// session do not change what reconnect attempts use.
    /// </summary>
    private string _currentServer = "";
    private string _currentPin = "";
    private readonly object _connectLock = new();
    /// <summary>
    /// Guards _lastImage, which the frame task replaces and the UI thread reads for scaling and
    /// mouse mapping.
    /// </summary>
    private readonly object _imageLock = new();
    /// <summary>
    /// Lets one WebSocket send run at a time. Many fire-and-forget senders would otherwise overlap
    /// SendAsync calls on the same ClientWebSocket, which it does not allow.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private DateTime _lastMouseSent = DateTime.MinValue;
    /// <summary>
    /// A 16 ms minimum gap caps mouse-move messages at about 62 per second.
    /// </summary>
    private readonly TimeSpan _mouseInterval = TimeSpan.FromMilliseconds(16);
    private Image? _lastImage;
    /// <summary>
    /// One-slot mailbox guarded by _frameLock. A newer frame overwrites an unprocessed one, so a
    /// slow decode drops intermediate frames instead of queueing them.
    /// </summary>
    private string? _latestFrame;
    private long _latestFrameTs;
    /// <summary>
    /// Timestamp of the last frame shown. EnqueueFrame drops anything older, so frames that arrive
    /// out of order never move the picture backwards.
    /// </summary>
    private long _lastRenderedTs;
    /// <summary>
    /// Frames older than 400 ms by the local clock are dropped, both on arrival and again just
    /// before decoding.
    /// </summary>
    private const long MaxFrameAgeMs = 400;
    private readonly object _frameLock = new();
    /// <summary>
    /// Holds 0 or 1 and is switched with Interlocked, so at most one ProcessFrameQueue task drains
    /// the mailbox at a time.
    /// </summary>
    private int _frameProcessing = 0;
    /// <summary>
    /// Set when a KeyDown was already sent as text, so the KeyPress that follows it is not sent a
    /// second time.
    /// </summary>
    private bool _suppressKeyPress = false;
    /// <summary>
    /// Keyed by PIN. Entries accumulate across refreshes; nothing in this class removes one.
    /// </summary>
    private readonly Dictionary<string, HostEntry> _knownHosts = new();
    /// <summary>
    /// Most recent first. Its contents fill the PIN combo box and are persisted to _recentPinsPath.
    /// </summary>
    private readonly List<string> _recentPins = new();
    private readonly string _recentPinsPath;
    private bool _scaleOneToOne = false;
    private bool _isFullscreen = false;
    /// <summary>
    /// Border style, window state and bounds saved on entering full screen and restored on leaving
    /// it.
    /// </summary>
    private FormBorderStyle _prevBorderStyle = FormBorderStyle.Sizable;
    private FormWindowState _prevWindowState = FormWindowState.Normal;
    private Rectangle _prevBounds = Rectangle.Empty;

    public ViewerForm(string[] args)
    {
        Text = $"Remote Viewer v{GetAppVersion()}";
        Width = 1200;
        Height = 800;
        // KeyPreview lets the form's key handlers see keys before the focused control does, which
        // is how keys typed over the screen image reach the host.
        KeyPreview = true;
        AutoScaleMode = AutoScaleMode.Font;
        Font = new Font("Segoe UI", 11);
        MinimumSize = new Size(900, 600);
        BackColor = Color.FromArgb(248, 250, 252);

        var server = "ws://remote.example:8080/remote-ws";
        var pin = "";
        // --server and --pin each take the next argument as their value. A flag given as the last
        // argument, with nothing after it, is ignored.
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--server" && i + 1 < args.Length) server = args[i + 1];
            if (args[i] == "--pin" && i + 1 < args.Length) pin = args[i + 1];
        }
        // Two listed spellings of the secure server address are mapped onto the single listed form
        // that names the port explicitly. Other addresses pass through unchanged.
        if (string.Equals(server, "wss://remote.example/remote-ws", StringComparison.OrdinalIgnoreCase)
            || string.Equals(server, "wss://remote.example:8080/remote-ws", StringComparison.OrdinalIgnoreCase))
        {
            server = "wss://remote.example:8080/remote-ws";
        }

        // Recent PINs live in the machine-wide common application data folder, the same folder Log
        // writes to.
        _recentPinsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RemoteViewer", "recent_pins.json");

        _serverBox = new TextBox { Width = 420, Text = server, Margin = new Padding(6, 8, 6, 8) };
        _pinBox = new ComboBox { Width = 140, Text = pin, Margin = new Padding(6, 8, 6, 8), DropDownStyle = ComboBoxStyle.DropDown };
        _connectButton = new Button { Text = "Conectar", AutoSize = true, Margin = new Padding(6, 6, 6, 6) };
        _statusLabel = new Label { Text = "Sin conectar", AutoSize = true };
        _controlCheck = new CheckBox { Text = "Control activo", AutoSize = true, Margin = new Padding(6, 10, 6, 6), Checked = true, Enabled = true };
        _sendFileButton = new Button { Text = "Enviar archivo", AutoSize = true, Margin = new Padding(6, 6, 6, 6) };
        _sendTextBox = new TextBox { Width = 220, PlaceholderText = "Enviar texto...", Margin = new Padding(6, 8, 6, 8) };
        _sendTextButton = new Button { Text = "Enviar texto", AutoSize = true, Margin = new Padding(6, 6, 6, 6) };
        _pasteButton = new Button { Text = "Pegar", AutoSize = true, Margin = new Padding(6, 6, 6, 6) };
        _cadButton = new Button { Text = "Ctrl+Alt+Del", AutoSize = true, Margin = new Padding(6, 6, 6, 6) };
        _fullscreenButton = new Button { Text = "Pantalla completa", AutoSize = true, Margin = new Padding(6, 6, 6, 6) };
        _scaleButton = new Button { Text = "Escala 1:1", AutoSize = true, Margin = new Padding(6, 6, 6, 6) };
        _adminTokenBox = new TextBox { Width = 180, PlaceholderText = "Token admin (opcional)", Margin = new Padding(6, 8, 6, 8) };
        _screenContainer = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = Color.FromArgb(241, 245, 249)
        };
        // In Zoom mode the image is letterboxed inside the PictureBox. GetImageDisplayRect repeats
        // that math to map mouse positions onto the image.
        _screen = new PictureBox
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.FromArgb(241, 245, 249),
            TabStop = true
        };
        _screenContainer.Controls.Add(_screen);
        _hostList = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            HideSelection = false,
            GridLines = true,
            Scrollable = true
        };
        // Column order matters. ConnectSelectedHost reads the PIN from sub-item 0, and
        // ApplyHostFilter adds sub-items in this same order.
        _hostList.Columns.Add("PIN", 70);
        _hostList.Columns.Add("Estado", 70);
        _hostList.Columns.Add("Reciente", 110);
        _hostList.Columns.Add("Dispositivo", 140);
        _hostList.Columns.Add("Cliente", 90);
        _hostList.Columns.Add("Nombre cliente", 160);
        _hostList.Columns.Add("Vence licencia", 140);
        _refreshHostsButton = new Button { Text = "Actualizar hosts", AutoSize = true, Margin = new Padding(6, 6, 6, 6) };
        _hostCountLabel = new Label { Text = "0 hosts", AutoSize = true, ForeColor = Color.DimGray };
        _hostSearchBox = new TextBox { Width = 240, PlaceholderText = "Buscar host por PIN o nombre...", Margin = new Padding(0, 0, 6, 0) };
        _hostSearchButton = new Button { Text = "Buscar", AutoSize = true, Margin = new Padding(4, 6, 6, 6) };
        StylePrimaryButton(_connectButton);
        StylePrimaryButton(_refreshHostsButton);
        StylePrimaryButton(_sendTextButton);
        StylePrimaryButton(_sendFileButton);
        StyleGhostButton(_pasteButton);
        StyleGhostButton(_cadButton);
        StyleGhostButton(_scaleButton);
        StyleGhostButton(_fullscreenButton);
        StyleGhostButton(_hostSearchButton);

        var controlsToolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 72,
            Padding = new Padding(12, 10, 12, 10),
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoScroll = true,
            BackColor = Color.White
        };
        controlsToolbar.Controls.Add(new Label { Text = "Server:", AutoSize = true, Padding = new Padding(0, 14, 0, 0) });
        controlsToolbar.Controls.Add(_serverBox);
        controlsToolbar.Controls.Add(new Label { Text = "PIN:", AutoSize = true, Padding = new Padding(8, 14, 0, 0) });
        controlsToolbar.Controls.Add(_pinBox);
        controlsToolbar.Controls.Add(_connectButton);
        controlsToolbar.Controls.Add(new Label { Text = "Token:", AutoSize = true, Padding = new Padding(8, 14, 0, 0) });
        controlsToolbar.Controls.Add(_adminTokenBox);
        controlsToolbar.Controls.Add(_refreshHostsButton);
        controlsToolbar.Controls.Add(_controlCheck);
        controlsToolbar.Controls.Add(_sendFileButton);
        _statusLabel.Padding = new Padding(8, 14, 0, 0);
        controlsToolbar.Controls.Add(_statusLabel);

        var commandBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 56,
            Padding = new Padding(10, 0, 10, 6),
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoScroll = true,
            BackColor = Color.White
        };
        commandBar.Controls.Add(_sendTextBox);
        commandBar.Controls.Add(_sendTextButton);
        commandBar.Controls.Add(_pasteButton);
        commandBar.Controls.Add(_cadButton);
        commandBar.Controls.Add(_scaleButton);
        commandBar.Controls.Add(_fullscreenButton);

        var hostPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 92,
            Padding = new Padding(10, 8, 10, 8),
            BackColor = Color.White
        };
        var hostHeader = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 26,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            BackColor = Color.White
        };
        hostHeader.Controls.Add(new Label
        {
            Text = "Hosts disponibles",
            AutoSize = true,
            Padding = new Padding(0, 2, 10, 0),
            Font = new Font("Segoe UI", 11, FontStyle.Bold)
        });
        hostHeader.Controls.Add(_hostCountLabel);
        var searchBar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 36,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(0, 6, 0, 0),
            BackColor = Color.White
        };
        searchBar.Controls.Add(_hostSearchBox);
        searchBar.Controls.Add(_hostSearchButton);
        // Among docked-top siblings, the one added later is laid out first and takes the top edge,
        // so hostHeader ends up above searchBar.
        hostPanel.Controls.Add(searchBar);
        hostPanel.Controls.Add(hostHeader);

        var leftPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10),
            BackColor = Color.White
        };
        // The filled list is added before the top-docked hostPanel, so the panel claims its strip
        // first and the list fills what is left.
        leftPanel.Controls.Add(_hostList);
        leftPanel.Controls.Add(hostPanel);

        var splitContainer = new SplitContainer
        {
            Dock = DockStyle.Fill,
            FixedPanel = FixedPanel.Panel1,
            SplitterDistance = 640,
            Panel1MinSize = 520
        };
        splitContainer.Panel1.BackColor = Color.White;
        splitContainer.Panel2.BackColor = Color.White;
        splitContainer.Panel1.Controls.Add(leftPanel);
        splitContainer.Panel2.Controls.Add(_screenContainer);

        // The same docking rule applies here: the split container, added first, fills whatever
        // space remains, and controlsToolbar, added last, sits topmost above commandBar.
        Controls.Add(splitContainer);
        Controls.Add(commandBar);
        Controls.Add(controlsToolbar);

        _connectButton.Click += async (_, __) => await ConnectAsync();
        _sendFileButton.Click += async (_, __) => await SendFileAsync();
        _sendTextButton.Click += (_, __) => SendText();
        _pasteButton.Click += (_, __) => SendClipboardToHost();
        _sendTextBox.KeyDown += (_, e) =>
        {
            // Enter sends the text instead of reaching the box; SuppressKeyPress keeps the key out
            // of the text box.
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                SendText();
            }
        };
        _cadButton.Click += (_, __) => SendCtrlAltDel();
        _fullscreenButton.Click += (_, __) => ToggleFullScreen();
        _scaleButton.Click += (_, __) => ToggleScaleMode();
        _refreshHostsButton.Click += async (_, __) => await FetchHostsAsync();
        _hostList.DoubleClick += (_, __) => ConnectSelectedHost();
        _hostSearchBox.TextChanged += (_, __) => ApplyHostFilter();
        _hostSearchBox.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                ApplyHostFilter();
            }
        };
        _hostSearchButton.Click += (_, __) => ApplyHostFilter();
        // The checkbox gates every mouse and keyboard path. Toggling it only reports the new
        // state.
        _controlCheck.CheckedChanged += (_, __) => SetStatus(_controlCheck.Checked ? "Control activado" : "Control desactivado");
        _screen.MouseMove += ScreenOnMouseMove;
        _screen.MouseDown += ScreenOnMouseDown;
        _screen.MouseUp += ScreenOnMouseUp;
        _screen.MouseClick += ScreenOnMouseClick;
        _screen.MouseWheel += (_, __) => { };
        // Hovering over or clicking the picture gives it focus, which takes focus away from the
        // text boxes. TextBoxFocused then turns false and the key handlers forward keys.
        _screen.MouseEnter += (_, __) => _screen.Focus();
        _screen.Click += (_, __) => _screen.Focus();
        _screen.ContextMenuStrip = new ContextMenuStrip();
        KeyDown += OnKeyDown;
        KeyUp += OnKeyUp;
        KeyPress += OnKeyPress;
        // Runs after _pinBox exists, because LoadRecentPins fills its items.
        LoadRecentPins();
        // Hosts are fetched once, when the window is first shown; after that only the refresh
        // button fetches them.
        Shown += async (_, __) => await FetchHostsAsync();
        FormClosing += (_, __) => Disconnect();
    }

    /// <summary>
    /// Returns as soon as ConnectionLoop is queued on a pool thread; it does not wait for the
    /// socket to open. A click while a loop or socket already exists does nothing.
    /// </summary>
    private async Task ConnectAsync()
    {
        if (_ws != null || _reconnectTask != null) return;

        var pin = _pinBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(pin))
        {
            SetStatus("PIN requerido");
            return;
        }

        _currentServer = _serverBox.Text.Trim();
        _currentPin = pin;
        // Must be set before the loop starts, because the loop exits at once when this flag is
        // false.
        _shouldReconnect = true;
        SetUiConnecting(true);
        SetStatus("Conectando...");
        Log("Click conectar");

        _reconnectTask = Task.Run(ConnectionLoop);
    }

    /// <summary>
    /// Copies the PIN from the first column of the selected row into _pinBox, where ConnectAsync
    /// reads it.
    /// </summary>
    private void ConnectSelectedHost()
    {
        if (_hostList.SelectedItems.Count == 0)
        {
            SetStatus("Selecciona un host");
            return;
        }

        var item = _hostList.SelectedItems[0];
        _pinBox.Text = item.SubItems[0].Text;
        _ = ConnectAsync();
    }

    /// <summary>
    /// Clearing _shouldReconnect first means ConnectionLoop stops after its current attempt.
    /// Cancelling and disposing the socket ends any pending receive, so ReceiveLoop leaves and the
    /// loop reaches that check. Nulling _reconnectTask lets a later ConnectAsync start a new loop.
    /// </summary>
    private void Disconnect()
    {
        _shouldReconnect = false;
        try { _cts?.Cancel(); } catch { }
        try { _ws?.Dispose(); } catch { }
        _ws = null;
        _cts = null;
        _reconnectTask = null;
        SetUiConnecting(false);
        SetControlEnabled(false);
        SetStatus("Desconectado");
    }

    /// <summary>
    /// Each iteration opens a new socket and token, registers as viewer for _currentPin, then stays
    /// in ReceiveLoop until the socket closes or fails. The retry delay starts at 1 s, doubles
    /// after each failed iteration and caps at 10 s (1, 2, 4, 8, 10, 10...). A successful
    /// registration resets it to 1 s.
    /// </summary>
    private async Task ConnectionLoop()
    {
        var delay = TimeSpan.FromSeconds(1);
        while (_shouldReconnect)
        {
            try
            {
                _cts = new CancellationTokenSource();
                _ws = new ClientWebSocket();
                // The client sends keep-alive pings every 20 s, so an idle session keeps its
                // connection.
                _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                await _ws.ConnectAsync(new Uri(_currentServer), _cts.Token);

                var registration = JsonSerializer.Serialize(new
                {
                    type = "register",
                    role = "viewer",
                    pin = _currentPin
                });
                // Registration is the first message on the socket. SendMessageAsync can send it
                // because _ws and _cts are already assigned.
                await SendMessageAsync(registration);
                SetStatus("Conectado");
                SetControlEnabled(true);
                // AddRecentPin updates _pinBox, so it is posted to the UI thread.
                BeginInvoke(new Action(() => AddRecentPin(_currentPin)));
                delay = TimeSpan.FromSeconds(1);

                await ReceiveLoop(_ws, _cts.Token);
            }
            catch (Exception ex)
            {
                Log($"Error conectar/recibir: {ex}");
                SetStatus("Error: " + ex.Message);
            }
            finally
            {
                // Disposing and nulling in finally means send paths find no socket while the loop
                // waits to reconnect.
                try { _ws?.Dispose(); } catch { }
                _ws = null;
                _cts = null;
            }

            if (_shouldReconnect)
            {
                SetStatus($"Reconectando en {(int)delay.TotalSeconds}s...");
                await Task.Delay(delay);
                delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, 10));
            }
        }
        // Reached only after _shouldReconnect is cleared. It re-enables the connect, server and
        // PIN controls.
        SetUiConnecting(false);
        SetControlEnabled(false);
    }

    /// <summary>
    /// Reassembles text messages that span several 64 KiB receives in ms, then parses each complete
    /// message as a RemoteMessage. For example, a 150 KB frame arrives as about 64 + 64 + 22 KB,
    /// and only the last chunk, which has EndOfMessage, triggers parsing. Binary receives are
    /// skipped, and a Close message ends the loop normally. A cancelled or failed receive throws
    /// back to ConnectionLoop.
    /// </summary>
    private async Task ReceiveLoop(ClientWebSocket ws, CancellationToken token)
    {
        var buffer = new byte[1024 * 64];
        using var ms = new MemoryStream();
        while (!token.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            var result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), token);
            if (result.MessageType == WebSocketMessageType.Close) break;
            if (result.MessageType != WebSocketMessageType.Text) continue;
            ms.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;

            var text = Encoding.UTF8.GetString(ms.ToArray());
            // Empties the buffer so the next message starts from zero bytes.
            ms.SetLength(0);
            try
            {
                // Unknown types, and messages missing the field their type needs, are ignored.
                // Parse errors are logged and the connection stays open.
                var msg = JsonSerializer.Deserialize<RemoteMessage>(text);
                if (msg?.Type == "frame" && msg.Data != null)
                {
                    EnqueueFrame(msg.Data, msg.Ts);
                }
                else if (msg?.Type == "status")
                {
                    SetStatus(msg.Message ?? "Estado");
                }
                else if (msg?.Type == "file" && msg.DataUrl != null)
                {
                    SaveIncomingFile(msg.Name ?? "archivo", msg.DataUrl);
                }
                else if (msg?.Type == "clipboard" && msg.Text != null)
                {
                    SetClipboardText(msg.Text);
                    SetStatus("Portapapeles actualizado");
                }
            }
            catch (Exception ex)
            {
                Log("Error parseando mensaje: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Takes the base64 part after the first comma of a data URL, decodes it and copies it into a
    /// new Bitmap, so the memory stream can be disposed; an image from Image.FromStream depends on
    /// its stream staying open. The previous image is disposed only after the PictureBox has
    /// switched to the new one. A decode error leaves the current picture in place.
    /// </summary>
    private void SetImageFromDataUrl(string dataUrl)
    {
        try
        {
            var comma = dataUrl.IndexOf(',');
            if (comma < 0) return;
            var b64 = dataUrl[(comma + 1)..];
            var bytes = Convert.FromBase64String(b64);
            using var ms = new MemoryStream(bytes);
            using var img = Image.FromStream(ms);
            var bmp = new Bitmap(img);
            Image? old;
            lock (_imageLock)
            {
                old = _lastImage;
                _lastImage = bmp; // ownership transferida: el bitmap se dispone después
                if (InvokeRequired)
                {
                    // Called from the frame task, so the PictureBox update is posted to the UI
                    // thread; each call captures its own old image to dispose there.
                    BeginInvoke(new Action(() =>
                    {
                        _screen.Image = _lastImage;
                        if (_scaleOneToOne && _lastImage != null)
                        {
                            // In 1:1 mode the box is resized to the image, so the container's
                            // AutoScroll shows scroll bars for large screens.
                            _screen.Size = _lastImage.Size;
                        }
                        old?.Dispose();
                    }));
                }
                else
                {
                    _screen.Image = _lastImage;
                    if (_scaleOneToOne && _lastImage != null)
                    {
                        _screen.Size = _lastImage.Size;
                    }
                    old?.Dispose();
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A missing or zero timestamp is treated as arriving now. For example, at now = 10 000 ms a
    /// frame with ts = 9 500 is 500 ms old and dropped, while ts = 9 700 is stored. A task is
    /// started only when _frameProcessing flips from 0 to 1; if a task is already running, it picks
    /// up the stored frame itself.
    /// </summary>
    private void EnqueueFrame(string dataUrl, long ts)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (ts <= 0) ts = now;
        if (now - ts > MaxFrameAgeMs) return;
        if (ts < _lastRenderedTs) return;
        lock (_frameLock)
        {
            _latestFrame = dataUrl;
            _latestFrameTs = ts;
        }
        if (Interlocked.CompareExchange(ref _frameProcessing, 1, 0) == 0)
        {
            _ = Task.Run(ProcessFrameQueue);
        }
    }

    /// <summary>
    /// Drains the mailbox until it is empty. Age is checked again because a frame may have waited
    /// during the previous decode, and Task.Yield lets other work run between frames.
    /// </summary>
    private async Task ProcessFrameQueue()
    {
        while (true)
        {
            string? frame;
            long ts;
            lock (_frameLock)
            {
                frame = _latestFrame;
                _latestFrame = null;
                ts = _latestFrameTs;
                _latestFrameTs = 0;
            }
            if (string.IsNullOrEmpty(frame)) break;

            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (ts > 0 && now - ts > MaxFrameAgeMs)
            {
                // Frame demasiado viejo: descartar
                continue;
            }

            SetImageFromDataUrl(frame);
            if (ts > 0) _lastRenderedTs = ts;
            await Task.Yield();
        }

        // A frame stored between the empty read and this reset would otherwise sit unprocessed,
        // since its EnqueueFrame saw the flag still set. The check under the lock starts a new
        // task for such a frame.
        Interlocked.Exchange(ref _frameProcessing, 0);

        // Por si llegó nuevo frame justo después de vaciar
        lock (_frameLock)
        {
            if (!string.IsNullOrEmpty(_latestFrame) &&
                Interlocked.CompareExchange(ref _frameProcessing, 1, 0) == 0)
            {
                _ = Task.Run(ProcessFrameQueue);
            }
        }
    }

    /// <summary>
    /// Reads the whole file into memory and sends it as one JSON message holding a base64 data URL.
    /// The message is about 4/3 of the file size, so a 3 MB file becomes roughly 4 MB of text.
    /// </summary>
    private async Task SendFileAsync()
    {
        if (_ws == null || _ws.State != WebSocketState.Open)
        {
            SetStatus("Conecta primero");
            return;
        }

        using var dialog = new OpenFileDialog();
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        var bytes = await File.ReadAllBytesAsync(dialog.FileName);
        var b64 = Convert.ToBase64String(bytes);
        var dataUrl = "data:application/octet-stream;base64," + b64;

        var payload = JsonSerializer.Serialize(new
        {
            type = "file",
            name = Path.GetFileName(dialog.FileName),
            dataUrl
        });
        await SendMessageAsync(payload);
        SetStatus("Archivo enviado");
    }

    /// <summary>
    /// Path.GetFileName drops any directory part of the received name, so the file is written
    /// directly into Documents\RemoteViewer\Downloads. A file with the same name there is
    /// overwritten, and errors are swallowed without a status.
    /// </summary>
    private void SaveIncomingFile(string name, string dataUrl)
    {
        try
        {
            var comma = dataUrl.IndexOf(',');
            if (comma < 0) return;
            var b64 = dataUrl[(comma + 1)..];
            var bytes = Convert.FromBase64String(b64);
            var saveDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RemoteViewer", "Downloads");
            Directory.CreateDirectory(saveDir);
            var target = Path.Combine(saveDir, Path.GetFileName(name));
            File.WriteAllBytes(target, bytes);
            SetStatus($"Archivo recibido: {name}");
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Sends the box content as a single text input message and clears the box without waiting for
    /// the send to finish.
    /// </summary>
    private void SendText()
    {
        var text = _sendTextBox.Text;
        if (string.IsNullOrWhiteSpace(text)) return;
        if (_ws == null || _ws.State != WebSocketState.Open)
        {
            SetStatus("Conecta primero");
            return;
        }
        var payload = JsonSerializer.Serialize(new
        {
            type = "input",
            action = "text",
            text
        });
        _ = SendMessageAsync(payload);
        _sendTextBox.Clear();
    }

    /// <summary>
    /// Sends six key events: Ctrl, Alt and Delete down, then up in reverse order. Each one goes as
    /// a separate fire-and-forget send through _sendLock.
    /// </summary>
    private void SendCtrlAltDel()
    {
        if (_ws == null || _ws.State != WebSocketState.Open)
        {
            SetStatus("Conecta primero");
            return;
        }
        SendKeyAction(Keys.ControlKey, true);
        SendKeyAction(Keys.Menu, true);
        SendKeyAction(Keys.Delete, true);
        SendKeyAction(Keys.Delete, false);
        SendKeyAction(Keys.Menu, false);
        SendKeyAction(Keys.ControlKey, false);
        SetStatus("Enviado Ctrl+Alt+Del");
    }

    /// <summary>
    /// Keys.Menu is the Alt virtual key, so alt is true only on Alt's own events, and control is
    /// true only on Ctrl's own events.
    /// </summary>
    private void SendKeyAction(Keys key, bool isDown)
    {
        var payload = JsonSerializer.Serialize(new
        {
            type = "input",
            action = isDown ? "keydown" : "keyup",
            key = key.ToString(),
            keyCode = (int)key,
            shift = false,
            control = key == Keys.ControlKey,
            alt = key == Keys.Menu,
            meta = false
        });
        _ = SendMessageAsync(payload);
    }

    /// <summary>
    /// Saves border style, window state and bounds, then goes borderless and maximized. On exit
    /// these are restored in that order, and bounds only if they were saved.
    /// </summary>
    private void ToggleFullScreen()
    {
        if (!_isFullscreen)
        {
            _prevBorderStyle = FormBorderStyle;
            _prevWindowState = WindowState;
            _prevBounds = Bounds;
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            _fullscreenButton.Text = "Salir pantalla completa";
            _isFullscreen = true;
        }
        else
        {
            FormBorderStyle = _prevBorderStyle;
            WindowState = _prevWindowState;
            if (_prevBounds != Rectangle.Empty)
            {
                Bounds = _prevBounds;
            }
            _fullscreenButton.Text = "Pantalla completa";
            _isFullscreen = false;
        }
    }

    /// <summary>
    /// In 1:1 mode the PictureBox is undocked and sized to the image, so the scrolling container
    /// shows it at native size; otherwise the box fills the container and zooms.
    /// GetImageDisplayRect works in both modes: when the box matches the image size the aspect
    /// ratios are equal, and the rectangle covers the whole box.
    /// </summary>
    private void ToggleScaleMode()
    {
        _scaleOneToOne = !_scaleOneToOne;
        if (_scaleOneToOne)
        {
            _scaleButton.Text = "Escala Ajustada";
            _screen.Dock = DockStyle.None;
            _screen.SizeMode = PictureBoxSizeMode.Normal;
            lock (_imageLock)
            {
                if (_lastImage != null)
                {
                    _screen.Size = _lastImage.Size;
                }
            }
        }
        else
        {
            _scaleButton.Text = "Escala 1:1";
            _screen.SizeMode = PictureBoxSizeMode.Zoom;
            _screen.Dock = DockStyle.Fill;
        }
    }

    // Mouse move con throttle para menos tráfico
    private void ScreenOnMouseMove(object? sender, MouseEventArgs e)
    {
        // Moves that come sooner than _mouseInterval after the last sent one are dropped, not
        // delayed.
        var now = DateTime.UtcNow;
        if (now - _lastMouseSent < _mouseInterval) return;
        _lastMouseSent = now;
        SendMouseInput("move", e);
    }

    /// <summary>
    /// Down, up and click are not throttled; one full click sends down, up and then click.
    /// </summary>
    private void ScreenOnMouseDown(object? sender, MouseEventArgs e) => SendMouseInput("down", e);
    private void ScreenOnMouseUp(object? sender, MouseEventArgs e) => SendMouseInput("up", e);
    private void ScreenOnMouseClick(object? sender, MouseEventArgs e) => SendMouseInput("click", e);

    // Lo que se escribe en las cajas del visor no es entrada para el host
    private bool TextBoxFocused => _serverBox.ContainsFocus || _pinBox.ContainsFocus || _adminTokenBox.ContainsFocus
        || _sendTextBox.ContainsFocus || _hostSearchBox.ContainsFocus;

    /// <summary>
    /// Order matters. Ctrl+Alt+End becomes Ctrl+Alt+Del; keys the local layout turns into printable
    /// text go as text; anything else goes as a raw keydown. Ctrl+V first pushes the local
    /// clipboard, so the host pastes that content.
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (TextBoxFocused) return;
        // Si la tecla anterior se envió como texto, su KeyPress ya se suprimió
        _suppressKeyPress = false;
        // Captura Ctrl+Alt+End como supr si se presiona en el visor
        if (_controlCheck.Checked && e.Control && e.Alt && e.KeyCode == Keys.End)
        {
            SendCtrlAltDel();
            e.SuppressKeyPress = true;
            return;
        }
        // Enviar texto para evitar IME/keycode faciles en RDP
        if (_controlCheck.Checked && TrySendTextFromKey(e))
        {
            e.SuppressKeyPress = true;
            return;
        }
        if (_controlCheck.Checked && e.Control && e.KeyCode == Keys.V)
        {
            SendClipboardToHost();
        }
        SendKeyInput("keydown", e);
    }

    /// <summary>
    /// After Ctrl+C or Ctrl+X is released, a one-shot 150 ms timer asks for the host's clipboard,
    /// leaving the host time to finish copying. The reply comes back as a clipboard message, which
    /// ReceiveLoop writes to the local clipboard.
    /// </summary>
    private void OnKeyUp(object? sender, KeyEventArgs e)
    {
        if (TextBoxFocused) return;
        SendKeyInput("keyup", e);
        if (_controlCheck.Checked && e.Control && (e.KeyCode == Keys.C || e.KeyCode == Keys.X))
        {
            var timer = new System.Windows.Forms.Timer { Interval = 150 };
            timer.Tick += (_, __) =>
            {
                timer.Stop();
                timer.Dispose();
                RequestHostClipboard();
            };
            timer.Start();
        }
    }

    // Captura texto imprimible para evitar keycode incompatibles en RDP
    private void OnKeyPress(object? sender, KeyPressEventArgs e)
    {
        if (TextBoxFocused) return;
        if (!_controlCheck.Checked) return;
        if (_ws == null || _ws.State != WebSocketState.Open) return;
        if (_suppressKeyPress)
        {
            _suppressKeyPress = false;
            return;
        }
        if (char.IsControl(e.KeyChar)) return;

        var text = e.KeyChar.ToString();
        var payload = JsonSerializer.Serialize(new
        {
            type = "input",
            action = "text",
            text
        });
        _ = SendMessageAsync(payload);
    }

    /// <summary>
    /// Sends coordinates normalized to the 0..1 range of the displayed image, so the receiver can
    /// scale them to its own resolution. For example, 1920x1080 in an 800x600 box is drawn at (0,
    /// 75, 800, 450), and a click at (400, 300) gives x = 0.5, y = (300 - 75) / 450 = 0.5. Points
    /// on the letterbox bars fall outside 0..1 and are dropped. The right button maps to 2, every
    /// other button to 0.
    /// </summary>
    private void SendMouseInput(string action, MouseEventArgs e)
    {
        if (!_controlCheck.Checked) return;
        if (_ws == null || _ws.State != WebSocketState.Open) return;
        lock (_imageLock) { if (_lastImage == null) return; }

        var rect = GetImageDisplayRect();
        if (rect.Width <= 0 || rect.Height <= 0) return;

        var x = (e.X - rect.X) / rect.Width;
        var y = (e.Y - rect.Y) / rect.Height;
        if (x < 0 || x > 1 || y < 0 || y > 1) return;

        var payload = JsonSerializer.Serialize(new
        {
            type = "input",
            action,
            x,
            y,
            button = e.Button == MouseButtons.Right ? 2 : 0
        });
        _ = SendMessageAsync(payload);
    }

    /// <summary>
    /// Raw key events carry the modifier state of the local event; meta is always false.
    /// </summary>
    private void SendKeyInput(string action, KeyEventArgs e)
    {
        if (!_controlCheck.Checked) return;
        if (_ws == null || _ws.State != WebSocketState.Open) return;

        var payload = JsonSerializer.Serialize(new
        {
            type = "input",
            action,
            key = e.KeyCode.ToString(),
            keyCode = (int)e.KeyCode,
            shift = e.Shift,
            control = e.Control,
            alt = e.Alt,
            meta = false
        });
        _ = SendMessageAsync(payload);
    }

    /// <summary>
    /// Repeats Zoom's letterbox layout. An image wider than the box fills its width and is centered
    /// vertically; otherwise it fills the height and is centered horizontally. Returns Empty when
    /// there is no image or it has zero size.
    /// </summary>
    private RectangleF GetImageDisplayRect()
    {
        Image? local;
        lock (_imageLock) local = _lastImage;
        if (local == null) return RectangleF.Empty;

        var imageWidth = local.Width;
        var imageHeight = local.Height;
        if (imageWidth <= 0 || imageHeight <= 0) return RectangleF.Empty;

        var imageAspect = (float)imageWidth / imageHeight;
        var screenAspect = (float)_screen.Width / _screen.Height;

        float displayWidth, displayHeight, displayX, displayY;
        if (imageAspect > screenAspect)
        {
            displayWidth = _screen.Width;
            displayHeight = displayWidth / imageAspect;
            displayX = 0;
            displayY = (_screen.Height - displayHeight) / 2f;
        }
        else
        {
            displayHeight = _screen.Height;
            displayWidth = displayHeight * imageAspect;
            displayX = (_screen.Width - displayWidth) / 2f;
            displayY = 0;
        }

        return new RectangleF(displayX, displayY, displayWidth, displayHeight);
    }

    /// <summary>
    /// Posts to the UI thread when called from the connection or frame tasks.
    /// </summary>
    private void SetStatus(string text)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => _statusLabel.Text = text));
            return;
        }
        _statusLabel.Text = text;
    }

    /// <summary>
    /// Re-invokes itself on the UI thread when needed. While connecting, the connect, server and
    /// PIN controls are disabled.
    /// </summary>
    private void SetUiConnecting(bool isConnecting)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => SetUiConnecting(isConnecting)));
            return;
        }
        _connectButton.Enabled = !isConnecting;
        _serverBox.Enabled = !isConnecting;
        _pinBox.Enabled = !isConnecting;
    }

    /// <summary>
    /// When called with true, the Control checkbox is checked again for the new session; when
    /// called with false, its checked state stays as it is.
    /// </summary>
    private void SetControlEnabled(bool enabled)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => SetControlEnabled(enabled)));
            return;
        }
        _controlCheck.Enabled = true;
        if (enabled) _controlCheck.Checked = true;
    }

    /// <summary>
    /// Blank entries are dropped and the rest are trimmed. A read or parse error leaves the list
    /// and the combo box as they were.
    /// </summary>
    private void LoadRecentPins()
    {
        try
        {
            if (!File.Exists(_recentPinsPath)) return;
            var json = File.ReadAllText(_recentPinsPath);
            var pins = JsonSerializer.Deserialize<List<string>>(json) ?? new List<string>();
            _recentPins.Clear();
            foreach (var pin in pins.Where(p => !string.IsNullOrWhiteSpace(p)))
            {
                _recentPins.Add(pin.Trim());
            }
            _pinBox.Items.Clear();
            foreach (var pin in _recentPins)
            {
                _pinBox.Items.Add(pin);
            }
        }
        catch { }
    }

    private void SaveRecentPins()
    {
        try
        {
            var dir = Path.GetDirectoryName(_recentPinsPath);
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            // Only the first 20 entries, which are the most recent, are written.
            var pins = _recentPins.Take(20);
            File.WriteAllText(_recentPinsPath, JsonSerializer.Serialize(pins));
        }
        catch { }
    }

    /// <summary>
    /// Moves the PIN to the front and removes entries that differ only in letter case. Connecting
    /// to "ab12" after "AB12" leaves one entry, "ab12", first. Runs on the UI thread because it
    /// rebuilds the combo items.
    /// </summary>
    private void AddRecentPin(string pin)
    {
        if (string.IsNullOrWhiteSpace(pin)) return;
        pin = pin.Trim();
        _recentPins.RemoveAll(p => string.Equals(p, pin, StringComparison.OrdinalIgnoreCase));
        _recentPins.Insert(0, pin);
        _pinBox.Items.Clear();
        foreach (var item in _recentPins)
        {
            _pinBox.Items.Add(item);
        }
        SaveRecentPins();
    }

    /// <summary>
    /// Derives the HTTP sessions endpoint from the server box and the optional token. On a
    /// non-success status it retries once on port 8080, unless that gives the same URL.
    /// </summary>
    private async Task FetchHostsAsync()
    {
        var wsUrl = _serverBox.Text.Trim();
        var token = _adminTokenBox.Text.Trim();
        var url = BuildSessionsUrl(wsUrl, null, token);
        if (string.IsNullOrWhiteSpace(url))
        {
            SetStatus("URL de servidor inválida");
            return;
        }
        try
        {
            using var http = new HttpClient();
            var response = await http.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                var fallback = BuildSessionsUrl(wsUrl, 8080, token);
                if (!string.IsNullOrWhiteSpace(fallback) &&
                    !string.Equals(fallback, url, StringComparison.OrdinalIgnoreCase))
                {
                    response = await http.GetAsync(fallback);
                }
            }
            if (!response.IsSuccessStatusCode)
            {
                Log($"No se pudo cargar hosts. Status: {(int)response.StatusCode}");
                SetStatus("No se pudo cargar hosts");
                return;
            }
            var json = await response.Content.ReadAsStringAsync();
            var data = JsonSerializer.Deserialize<SessionListResponse>(json);
            var hosts = data?.Hosts ?? new List<HostInfo>();
            UpdateHosts(hosts);
        }
        catch (Exception ex)
        {
            Log("Error cargando hosts: " + ex.Message);
            SetStatus("Error cargando hosts");
        }
    }

    /// <summary>
    /// Merges into _knownHosts by PIN. Null fields keep their previous values, a LastSeen of 0 or
    /// less becomes now, and hosts missing from the reply keep their last state. Blank PINs are
    /// skipped.
    /// </summary>
    private void UpdateHosts(List<HostInfo> hosts)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => UpdateHosts(hosts)));
            return;
        }

        var now = DateTime.UtcNow;
        foreach (var h in hosts)
        {
            var pin = h.Pin ?? "";
            if (string.IsNullOrWhiteSpace(pin)) continue;
            if (!_knownHosts.TryGetValue(pin, out var entry))
            {
                entry = new HostEntry(pin);
                _knownHosts[pin] = entry;
            }
            entry.DeviceName = h.DeviceName ?? entry.DeviceName;
            entry.ClientCode = h.ClientCode ?? entry.ClientCode;
            entry.ClientName = h.ClientName ?? entry.ClientName;
            entry.ExpiresAt = h.ExpiresAt ?? entry.ExpiresAt;
            entry.LastSeen = h.LastSeen > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(h.LastSeen).UtcDateTime : now;
            entry.IsOnline = h.IsOnline;
        }

        ApplyHostFilter();
    }

    /// <summary>
    /// Only the major version number goes into the title; any failure gives "0".
    /// </summary>
    private static string GetAppVersion()
    {
        try
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (version == null) return "0";
            return $"{version.Major}";
        }
        catch
        {
            return "0";
        }
    }

    /// <summary>
    /// Matches the trimmed, lower-cased term as a substring of PIN, device, client code or client
    /// name, so "ab" matches "AB12". An empty term shows every host. Results are ordered by PIN
    /// ignoring case, and BeginUpdate/EndUpdate batch the repaint.
    /// </summary>
    private void ApplyHostFilter()
    {
        var term = _hostSearchBox.Text.Trim().ToLowerInvariant();
        var filtered = _knownHosts.Values
            .Where(h =>
                term.Length == 0 ||
                h.Pin.ToLowerInvariant().Contains(term) ||
                h.DeviceName.ToLowerInvariant().Contains(term) ||
                h.ClientCode.ToLowerInvariant().Contains(term) ||
                h.ClientName.ToLowerInvariant().Contains(term))
            .OrderBy(h => h.Pin, StringComparer.OrdinalIgnoreCase)
        .ToList();

        _hostList.BeginUpdate();
        _hostList.Items.Clear();
        foreach (var host in filtered)
        {
            var item = new ListViewItem(host.Pin);
            item.SubItems.Add(host.IsOnline ? "Online" : "Offline");
            item.SubItems.Add(FormatRelativeTime(host.LastSeen));
            item.SubItems.Add(host.DeviceName);
            item.SubItems.Add(string.IsNullOrWhiteSpace(host.ClientCode) ? "—" : host.ClientCode);
            item.SubItems.Add(string.IsNullOrWhiteSpace(host.ClientName) ? "—" : host.ClientName);
            item.SubItems.Add(FormatExpiry(host.ExpiresAt));
            item.BackColor = host.IsOnline
                ? Color.FromArgb(220, 252, 231)
                : Color.FromArgb(254, 226, 226);
            _hostList.Items.Add(item);
        }
        _hostCountLabel.Text = $"{filtered.Count} host(s)";
        _hostList.AutoResizeColumns(ColumnHeaderAutoResizeStyle.HeaderSize);
        _hostList.EndUpdate();
    }

    /// <summary>
    /// The wss scheme becomes https and ws becomes http. Host and port are kept unless overridePort
    /// is given. The path is replaced, and the query is replaced by the escaped token or cleared.
    /// Input that is not an absolute URI gives an empty string, which FetchHostsAsync treats as
    /// invalid.
    /// </summary>
    private static string BuildSessionsUrl(string wsUrl, int? overridePort = null, string? token = null)
    {
        if (!Uri.TryCreate(wsUrl, UriKind.Absolute, out var parsed)) return "";
        var builder = new UriBuilder(parsed);
        if (builder.Scheme == "wss") builder.Scheme = "https";
        else if (builder.Scheme == "ws") builder.Scheme = "http";
        if (overridePort.HasValue) builder.Port = overridePort.Value;
        builder.Path = "/api/remote-support/sessions";
        if (!string.IsNullOrWhiteSpace(token))
        {
            builder.Query = "token=" + Uri.EscapeDataString(token.Trim());
        }
        else
        {
            builder.Query = "";
        }
        return builder.Uri.ToString();
    }

    /// <summary>
    /// The date is parsed with the current culture and shown as yyyy-MM-dd HH:mm; a value that does
    /// not parse is shown exactly as received.
    /// </summary>
    private static string FormatExpiry(string? expiresAt)
    {
        if (string.IsNullOrWhiteSpace(expiresAt)) return "";
        if (DateTime.TryParse(expiresAt, out var dt))
        {
            return dt.ToString("yyyy-MM-dd HH:mm");
        }
        return expiresAt;
    }

    /// <summary>
    /// Compares local times. For example, a host last seen 90 minutes ago has TotalMinutes 90,
    /// which is past the minute branch, and TotalHours 1.5, which floors to "Hace 1h". At 24 hours
    /// or more, the date is shown instead.
    /// </summary>
    private static string FormatRelativeTime(DateTime lastSeen)
    {
        if (lastSeen == DateTime.MinValue) return "—";
        var diff = DateTime.Now - lastSeen.ToLocalTime();
        if (diff.TotalMinutes < 1) return "Ahora";
        if (diff.TotalMinutes < 60) return $"Hace {Math.Floor(diff.TotalMinutes)}m";
        if (diff.TotalHours < 24) return $"Hace {Math.Floor(diff.TotalHours)}h";
        return lastSeen.ToLocalTime().ToString("yyyy-MM-dd");
    }

    /// <summary>
    /// Filled blue style for the main actions; StyleGhostButton gives secondary buttons a white
    /// background with a thin border.
    /// </summary>
    private static void StylePrimaryButton(Button button)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = Color.FromArgb(37, 99, 235);
        button.ForeColor = Color.White;
        button.Padding = new Padding(10, 4, 10, 4);
    }

    private static void StyleGhostButton(Button button)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
        button.BackColor = Color.White;
        button.ForeColor = Color.FromArgb(15, 23, 42);
        button.Padding = new Padding(10, 4, 10, 4);
    }

    // Intenta convertir la tecla presionada en texto real
    private bool TrySendTextFromKey(KeyEventArgs e)
    {
        if (!_controlCheck.Checked) return false;
        if (_ws == null || _ws.State != WebSocketState.Open) return false;
        if (e.Control || e.Alt) return false;
        if (IsNonTextKey(e.KeyCode)) return false;

        var keyState = new byte[256];
        if (!NativeKeyboard.GetKeyboardState(keyState)) return false;

        var keyCode = (uint)e.KeyCode;
        var scanCode = NativeKeyboard.MapVirtualKey(keyCode, 0);
        var sb = new StringBuilder(4);
        var hkl = NativeKeyboard.GetKeyboardLayout(0);
        var rc = NativeKeyboard.ToUnicodeEx(keyCode, scanCode, keyState, sb, sb.Capacity, 0, hkl);
        if (rc <= 0) return false;

        var text = sb.ToString();
        if (string.IsNullOrEmpty(text) || char.IsControl(text[0])) return false;

        var payload = JsonSerializer.Serialize(new
        {
            type = "input",
            action = "text",
            text
        });
        _ = SendMessageAsync(payload);
        // Tells OnKeyPress to skip the KeyPress for this key, since its text has already been
        // sent.
        _suppressKeyPress = true;
        return true;
    }

    /// <summary>
    /// Editing, navigation, Windows/menu and F1 to F12 keys always go as raw key events, even
    /// without modifiers.
    /// </summary>
    private static bool IsNonTextKey(Keys key)
    {
        return key switch
        {
            Keys.Back or Keys.Tab or Keys.Enter or Keys.Escape => true,
            Keys.Left or Keys.Right or Keys.Up or Keys.Down => true,
            Keys.Home or Keys.End or Keys.PageUp or Keys.PageDown => true,
            Keys.Delete => true,
            Keys.LWin or Keys.RWin or Keys.Apps => true,
            Keys.F1 or Keys.F2 or Keys.F3 or Keys.F4 or Keys.F5 or Keys.F6 or Keys.F7 or Keys.F8 or Keys.F9 or Keys.F10 or Keys.F11 or Keys.F12 => true,
            _ => false
        };
    }

    /// <summary>
    /// Appends a line with a local timestamp to log.txt in the same folder as the recent PINs;
    /// write errors are ignored.
    /// </summary>
    private void Log(string message)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RemoteViewer");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "log.txt");
            File.AppendAllText(file, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\n");
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Returns silently when no socket is open. Waits on _sendLock with the connection's token, so
    /// a queued send gives up when the connection is cancelled. Send errors are swallowed, and the
    /// lock is released once it has been acquired.
    /// </summary>
    private async Task SendMessageAsync(string payload)
    {
        if (_ws == null || _ws.State != WebSocketState.Open || _cts == null) return;
        await _sendLock.WaitAsync(_cts.Token);
        try
        {
            var bytes = Encoding.UTF8.GetBytes(payload);
            await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cts.Token);
        }
        catch
        {
            // ignore
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Clipboard access needs the UI thread, so calls from the receive task are posted there.
    /// </summary>
    private void SetClipboardText(string text)
    {
        try
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => SetClipboardText(text)));
                return;
            }
            Clipboard.SetText(text);
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Uses a synchronous Invoke because the caller needs the text back. Returns "" when the
    /// clipboard holds no text or access fails.
    /// </summary>
    private string GetClipboardText()
    {
        try
        {
            if (InvokeRequired)
            {
                return (string)Invoke(new Func<string>(() => GetClipboardText()));
            }
            return Clipboard.ContainsText() ? Clipboard.GetText() : "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Asks the host to send its clipboard; the answer arrives later as a clipboard message in
    /// ReceiveLoop.
    /// </summary>
    private void RequestHostClipboard()
    {
        var payload = JsonSerializer.Serialize(new
        {
            type = "clipboardRequest"
        });
        _ = SendMessageAsync(payload);
    }

    /// <summary>
    /// An empty or text-free clipboard sends nothing.
    /// </summary>
    private void SendClipboardToHost()
    {
        var text = GetClipboardText();
        if (string.IsNullOrEmpty(text)) return;
        var payload = JsonSerializer.Serialize(new
        {
            type = "clipboard",
            text
        });
        _ = SendMessageAsync(payload);
    }
}
