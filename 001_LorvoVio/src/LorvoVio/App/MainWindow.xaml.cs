/*
 * Drives the window of a VPN client: it signs a user in through the API client, loads the server
 * list, lets the user pick a location and switches a tunnel on and off. To connect, it makes a new
 * Curve25519 key pair and registers the public key with the API for the chosen node. It then
 * passes the private key, with the endpoint, server key, address and DNS the API returns, to a
 * local service client that brings the tunnel up. SetState keeps the visuals in step with the Off,
 * Connecting and On states, and a one-second timer counts connected time. Toggles are saved
 * through AppSettings, and Trace appends diagnostics to a size-capped log.
 */
using System.Linq;
using System.Security.Cryptography;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

using Windows.UI;
using LorvoVio.Core.Crypto;
using LorvoVio.App.Services;

namespace LorvoVio.App;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The log lives in a LorvoVio folder under local application data; the constructor creates
    /// that folder before Trace first writes.
    /// </summary>
    static readonly string LogPath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorvoVio", "app.log");
    /// <summary>
    /// Connecting makes OnConnectToggle ignore further clicks until the attempt ends.
    /// </summary>
    private enum ConnState { Off, Connecting, On }

    /// <summary>
    /// Looks up a brush by key in the application resources; the cast throws if the resource is not
    /// a SolidColorBrush.
    /// </summary>
    static SolidColorBrush B(string key) => (SolidColorBrush)Application.Current.Resources[key];

    readonly VpnApiClient _api = new();
    /// <summary>
    /// Each tick adds one to _seconds and shows it; the timer starts when the state reaches On and
    /// stops in DisconnectAsync.
    /// </summary>
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    List<ServerInfo> _servers = new();
    /// <summary>
    /// While true, the toggle handlers return at once, so the constructor can set the switches from
    /// saved settings without saving them again.
    /// </summary>
    bool _loadingSettings;
    readonly ServiceClient _service = new();
    readonly AppSettings _settings = AppSettings.Load();
    ServerInfo? _selected;

    ConnState _state = ConnState.Off;
    int _seconds;
    /// <summary>
    /// Kept so that SetState(On) can show the DNS value from the last API connect response.
    /// </summary>
    ConnectResponse? _lastConn;
    /// <summary>
    /// These hold what DisconnectAsync needs to tell the API; they are null when no connect has
    /// succeeded. A tunnel restored by RefreshFromService sets only the server IP, so a later
    /// disconnect skips the API call.
    /// </summary>
    string? _activeServerIp, _activePublicKey, _activeNodeId;

    public MainWindow()
    {
        InitializeComponent();
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LogPath)!);
        // Example: at 3661 seconds the text reads 01:01:01.
        _timer.Tick += (_, _) => { _seconds++; TimerText.Text = FmtTime(_seconds); };
        _loadingSettings = true;
        KillSwitchToggle.IsOn = _settings.KillSwitch;
        AutoConnectToggle.IsOn = _settings.AutoConnect;
        StartupToggle.IsOn     = _settings.LaunchAtStartup;
        KickVpnToggle.IsOn     = _settings.KickOtherVpns;
        _loadingSettings = false;
        // Applies the stored startup choice once at launch.
        StartupHelper.Set(_settings.LaunchAtStartup);
    }

    void OnKillSwitchToggled(object s, RoutedEventArgs e)
    {
        if (_loadingSettings) return;
        _settings.KillSwitch = KillSwitchToggle.IsOn;
        _settings.Save();
    }

    void OnAutoConnectToggled(object s, RoutedEventArgs e)
    {
        if (_loadingSettings) return;
        _settings.AutoConnect = AutoConnectToggle.IsOn;
        _settings.Save();
    }

    void OnStartupToggled(object s, RoutedEventArgs e)
    {
        if (_loadingSettings) return;
        _settings.LaunchAtStartup = StartupToggle.IsOn;
        _settings.Save();
        // Of the four toggles, this is the only one that acts beyond the settings file.
        StartupHelper.Set(StartupToggle.IsOn);
    }

    void OnKickVpnToggled(object s, RoutedEventArgs e)
    {
        if (_loadingSettings) return;
        _settings.KickOtherVpns = KickVpnToggle.IsOn;
        _settings.Save();
    }

    // LOGIN
    async void OnSignInClick(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until the finally block, so one sign-in cannot overlap
        // another.
        SignInButton.IsEnabled = false;
        SignInText.Text = "Přihlašuji…";
        LoginStatus.Visibility = Visibility.Collapsed;
        try
        {
            // On a false result the message is shown and the server list is not fetched.
            if (!await _api.LoginAsync(UsernameBox.Text, PasswordBox.Password))
            { LoginStatus.Text = "Přihlášení selhalo — zkontroluj jméno a heslo."; LoginStatus.Visibility = Visibility.Visible; return; }

            _servers = await _api.GetServersAsync();
            if (_servers.Count == 0) { LoginStatus.Text = "Žádné dostupné servery."; LoginStatus.Visibility = Visibility.Visible; return; }

            // Uses the server saved as LastServerId; if none matches, the first server in the list
            // is chosen.
            _selected = _servers.FirstOrDefault(x => x.Id == _settings.LastServerId) ?? _servers[0];
            BuildLocationList();
            UpdateLocationCard();
            AccountSub.Text = UsernameBox.Text + " · aktivní";

            LoginView.Visibility = Visibility.Collapsed;
            MainView.Visibility = Visibility.Visible;
            // Asks the service whether a tunnel is already up, so the state is On before the
            // auto-connect check and auto-connect is then skipped.
            await RefreshFromService();
            Trace("login OK, main view shown");
            // Calls the click handler directly with null arguments, which it does not read.
            if (_settings.AutoConnect && _state == ConnState.Off && _selected != null)
            { Trace("auto-connect"); OnConnectToggle(this, null!); }
        }
        catch (Exception ex) { LoginStatus.Text = "Chyba: " + ex.Message; LoginStatus.Visibility = Visibility.Visible; Trace($"login threw: {ex}"); }
        finally { SignInButton.IsEnabled = true; SignInText.Text = "Přihlásit se"; }
    }

    // CONNECT / DISCONNECT
    async void OnConnectToggle(object sender, RoutedEventArgs e)
    {
        // A click while On means disconnect; a click with no selection does nothing.
        if (_state == ConnState.Connecting) return;
        if (_state == ConnState.On) { await DisconnectAsync(); return; }
        if (_selected == null) return;
        // The node is fixed here: a location picked while this connect is pending does not change
        // which node is made active or rolled back.
        var nodeId = _selected.Id;

        SetState(ConnState.Connecting);

        // A new private key is drawn for each connect, clamped as a Curve25519 scalar, and its
        // public key is obtained by multiplying the base point.
        var priv = new byte[Curve25519.KeySize];
        RandomNumberGenerator.Fill(priv);
        Curve25519.Clamp(priv);
        var pubB64 = Convert.ToBase64String(Curve25519.ScalarMultiplicationBase(priv));

        try
        {
            Trace("connect API node=" + nodeId);
            // The API response supplies the server endpoint, server public key, assigned IP and
            // DNS used below.
            var conn = await _api.ConnectAsync(pubB64, nodeId);

            _lastConn = conn;
            // The endpoint is split on the colon as host:port; for example, "host:51820" gives the
            // host and port 51820.
            var ep = conn.ServerEndpoint.Split(':');
            var res = await _service.ConnectAsync(ep[0], int.Parse(ep[1]), Convert.ToBase64String(priv), conn.ServerPublicKey, conn.AssignedIp, conn.Dns, _settings.KillSwitch, _settings.KickOtherVpns);
            // A result that is not Ok is turned into an exception so that the catch below rolls
            // both sides back.
            if (!res.Ok) throw new Exception(res.Error ?? "služba selhala");

            // The active fields are set only after the service reports success. The failure path
            // below uses the local pubB64 and nodeId instead.
            _activePublicKey = pubB64; _activeNodeId = nodeId; _activeServerIp = ep[0];

            // The timer continues from the seconds the service reports, not from zero.
            _seconds = res.Seconds;
            SetState(ConnState.On);
            _timer.Start();
            Trace("tunnel up (via service)");
        }
        catch (Exception ex)
        {
            Trace("connect failed: " + ex.Message);
            // Both rollback calls swallow their errors, so the state always ends Off.
            try { await _service.DisconnectAsync(); } catch { }
            try { await _api.DisconnectAsync(pubB64, nodeId); } catch { }
            SetState(ConnState.Off);
            // Set after SetState(Off) so that the failure title replaces the default Off title.
            HeroTitle.Text = "Připojení selhalo";
        }
    }

    async Task DisconnectAsync()
    {
        // _seconds is not reset here; the next On state takes its value from the service.
        _timer.Stop();
        try { await _service.DisconnectAsync(); } catch { }
        // The API is told only when a key and node from a successful connect are known.
        if (_activePublicKey != null && _activeNodeId != null)
            try { await _api.DisconnectAsync(_activePublicKey, _activeNodeId); } catch { }

        _activePublicKey = null; _activeNodeId = null; _activeServerIp = null;
        SetState(ConnState.Off);
        Trace("disconnected");
    }



    // restore state from the service
    async Task RefreshFromService()
    {
        try
        {
            var st = await _service.StatusAsync();
            // Only an Ok status with the state "on" restores the tunnel; any other status or any
            // exception falls through to Off.
            if (st.Ok && st.State == "on")
            { _activeServerIp = st.ServerIp; _seconds = st.Seconds; SetState(ConnState.On); _timer.Start(); return; }
        }
        catch { }
        SetState(ConnState.Off);
    }


    /// <summary>
    /// The Connecting branch leaves the IP, state and DNS texts as they were. The On branch leaves
    /// the timer text for the tick handler to write.
    /// </summary>
    void SetState(ConnState s)
    {
        _state = s;
        switch (s)
        {
            case ConnState.Off:
                HeroTitle.Text = "Nejsi chráněn";
                StatusPill.Background = B("Line"); StatusDot.Fill = B("Muted");
                StatusPillText.Foreground = B("Ink2"); StatusPillText.Text = "Nechráněno";
                RingEllipse.Stroke = B("Line"); PowerIcon.Foreground = B("Muted");
                GlowEllipse.Visibility = Visibility.Collapsed;
                TimerText.Text = "NEPŘIPOJENO"; TimerText.Foreground = B("Muted");
                StatIp.Text = "—"; StatState.Text = "—"; StatDns.Text = "—";
                break;
            case ConnState.Connecting:
                HeroTitle.Text = "Zabezpečuji připojení…";
                // A brush with low alpha gives a translucent pill background; it is built anew on
                // each call.
                StatusPill.Background = new SolidColorBrush(Color.FromArgb(0x22, 0xE0, 0xA3, 0x3C));
                StatusDot.Fill = B("Warn"); StatusPillText.Foreground = B("Warn"); StatusPillText.Text = "Připojuji";
                RingEllipse.Stroke = B("Teal"); PowerIcon.Foreground = B("Teal");
                GlowEllipse.Visibility = Visibility.Collapsed;
                TimerText.Text = "PŘIPOJUJI…"; TimerText.Foreground = B("TealDeep");
                break;
            case ConnState.On:
                HeroTitle.Text = "Tvé připojení je soukromé";
                StatusPill.Background = new SolidColorBrush(Color.FromArgb(0x22, 0x2B, 0xB0, 0x7A));
                StatusDot.Fill = B("Ok"); StatusPillText.Foreground = B("Ok"); StatusPillText.Text = "Chráněno";
                RingEllipse.Stroke = B("Teal"); PowerIcon.Foreground = B("TealDeep");
                GlowEllipse.Visibility = Visibility.Visible;
                TimerText.Foreground = B("TealDeep");
                StatIp.Text = _activeServerIp ?? "—";
                StatState.Text = "AKTIVNÍ"; StatDns.Text = _lastConn?.Dns ?? "—";
                break;
        }
    }

    // LOCATIONS
    void OnShowLocations(object sender, RoutedEventArgs e) { MainView.Visibility = Visibility.Collapsed; LocationsView.Visibility = Visibility.Visible; }
    void OnHideLocations(object sender, RoutedEventArgs e) { LocationsView.Visibility = Visibility.Collapsed; MainView.Visibility = Visibility.Visible; }

    /// <summary>
    /// Selects the first server in list order; it does not connect.
    /// </summary>
    void OnSmartConnect(object sender, RoutedEventArgs e) { if (_servers.Count > 0) PickServer(_servers[0]); }

    void BuildLocationList()
    {
        // The list is rebuilt after every selection change so that the highlight moves to the new
        // row.
        LocationList.Items.Clear();
        LocCount.Text = $"VŠECHNY LOKALITY · {_servers.Count}";
        foreach (var s in _servers) LocationList.Items.Add(BuildLocationRow(s));
    }

    Button BuildLocationRow(ServerInfo srv)
    {
        // Rows are matched by Id, so the selected row is highlighted even if the object instance
        // differs.
        bool sel = _selected?.Id == srv.Id;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var flag = new Border { Width = 36, Height = 36, CornerRadius = new CornerRadius(18),
            Background = B("TealSoft"), Margin = new Thickness(0,0,14,0) };
        // The badge shows up to the first two letters of Country in upper case; for example, "cz"
        // gives "CZ" and "G" gives "G". An empty country gives a bullet.
        flag.Child = new TextBlock { Text = string.IsNullOrEmpty(srv.Country) ? "•" : srv.Country[..Math.Min(2, srv.Country.Length)].ToUpper(),
            Foreground = B("TealDeep"), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(flag, 0);

        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // The title falls back to City when Name is empty; the second line always shows City.
        texts.Children.Add(new TextBlock { Text = string.IsNullOrEmpty(srv.Name) ? srv.City : srv.Name, FontSize = 14.5, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = B("Ink") });
        texts.Children.Add(new TextBlock { Text = srv.City, FontSize = 12.5, Foreground = B("Muted") });
        Grid.SetColumn(texts, 1);

        // The icon is visible only on the selected row.
        var check = new FontIcon { Glyph = "\uE73E", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 18,
            Foreground = B("Teal"), VerticalAlignment = VerticalAlignment.Center, Visibility = sel ? Visibility.Visible : Visibility.Collapsed };
        Grid.SetColumn(check, 2);

        grid.Children.Add(flag); grid.Children.Add(texts); grid.Children.Add(check);

        var btn = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = sel ? B("TealFaint") : B("Surface"), BorderBrush = sel ? B("Teal") : B("Line"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(16,13,16,13), Content = grid, Tag = srv };
        // The server is stored in Tag and read back here, so the handler does not depend on the
        // loop variable.
        btn.Click += (s, e) => { var srv2 = (s as Button)?.Tag as ServerInfo; if (srv2 != null) PickServer(srv2); };
        return btn;
    }

    /// <summary>
    /// Being async void, the new selection is applied only after any disconnect has finished.
    /// </summary>
    async void PickServer(ServerInfo srv)
    {
        // Picking a server while connected drops the tunnel first, as the connect button does:
        // the service and the API are both told, and the active key and node are cleared.
        if (_state == ConnState.On)
            await DisconnectAsync();
        _selected = srv;
        // Saved so that the next sign-in preselects this server.
        _settings.LastServerId = srv.Id;
        _settings.Save();
        UpdateLocationCard();
        BuildLocationList();
        OnHideLocations(this, null!);
    }

    void UpdateLocationCard()
    {
        // Nothing is shown until a server has been selected.
        if (_selected == null) return;
        LocName.Text = string.IsNullOrEmpty(_selected.Name) ? _selected.City : _selected.Name;
        LocCity.Text = _selected.City + " · " + _selected.ServerEndpoint;
    }

    /// <summary>
    /// Example: 3725 seconds gives 01:02:05. Hours do not wrap, so 90000 gives 25:00:00.
    /// </summary>
    static string FmtTime(int s) => $"{s / 3600:D2}:{(s % 3600) / 60:D2}:{s % 60:D2}";

    /// <summary>
    /// Every error is swallowed, so logging can never break the UI flow.
    /// </summary>
    static void Trace(string msg)
    {
        try {
            var f = new System.IO.FileInfo(LogPath);
            // Past 1,000,000 bytes, the log is moved to .old, replacing any earlier one, so at
            // most two files exist.
            if (f.Exists && f.Length > 1_000_000) { try { var old = LogPath + ".old"; if (System.IO.File.Exists(old)) System.IO.File.Delete(old); System.IO.File.Move(LogPath, old); } catch { } }
            // Each line gets a millisecond timestamp and a CRLF ending.
            System.IO.File.AppendAllText(LogPath, $"{DateTime.Now:HH:mm:ss.fff} {msg}\r\n");
        } catch { }
    }
}
