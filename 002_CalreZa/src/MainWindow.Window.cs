/*
 * Builds and runs the overlay's menu window: a sidebar with the page buttons and the Steam account
 * panel, a page area on the right, and a status line under it. The constructor loads the settings
 * and shares one MapData between the map view and the minimap, then wires two timers. One polls
 * the dashboard while signed in and moves the player marker. The other watches the T key while a
 * voice client exists. Select builds a fresh page on every call, so only fields such as the skin
 * editor's and the voice client outlive a page switch. Signing in or out swaps the ApiService and
 * rebuilds the account panel and the current page.
 */
using System.Text.Json.Nodes;
using System.Windows.Interop;
using System.Windows.Threading;

namespace CalreZa;

/// <summary>
/// The menu window: the ten pages on the left, the current page, the status line and the Steam
/// account. HOME shows and hides it over the game.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// The id registered with RegisterHotKey, matched against wParam in Hotkey and unregistered on
    /// close; all three must use the same value.
    /// </summary>
    const int HotkeyId = 0x2401;
    /// <summary>
    /// These labels are also the keys that Select switches on and the Tags it compares to bold the
    /// current button, so renaming one here without changing Select sends that button to the
    /// settings page.
    /// </summary>
    static readonly string[] Sections = ["Map", "Dinosaur", "Garage", "Edit Skin", "Voice", "Teleport", "Killfeed", "Leaderboard", "Donate", "Cài đặt"];
    readonly ContentControl pageHost = new();
    readonly StackPanel menu = new(), account = new() { Margin = new Thickness(12) };
    /// <summary>
    /// Enabled only while api.Authenticated, which is set on Loaded, in Signed and after every
    /// tick.
    /// </summary>
    readonly DispatcherTimer refresher = new() { Interval = MapRefreshInterval };
    // The voice connection lives in the window, so it survives page switches.
    VoiceClient? voice;
    /// <summary>
    /// Set by VoicePage to redraw its status card; it keeps drawing into the last card built even
    /// after another page is selected.
    /// </summary>
    Action? drawVoice;
    /// <summary>
    /// Polls the push-to-talk key every 50 ms while a voice client is connected.
    /// </summary>
    readonly DispatcherTimer talkTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    /// <summary>
    /// The key state last sent to the client, so Talk is called only when it changes.
    /// </summary>
    bool talkKey;

    public MainWindow()
    {
        // Config is loaded first because MapView and MiniWindow both take it.
        Config = Settings.Load();
        // One MapData feeds both the map page and the minimap, so they draw the same points.
        var data = new MapData();
        Map = new MapView(data, Config);
        api = new ApiService(SecretStore.Read());
        mini = new MiniWindow(data, Config);
        Title = "THE ISLE FENDAFEN Overlay"; Width = 1240; Height = 800; Background = B("#0C1412");

        var root = new Grid { Background = B("#0C1412") };
        // Check box text is black by default, unreadable on the dark pages.
        root.Resources.Add(typeof(CheckBox), new Style(typeof(CheckBox)) { Setters = { new Setter(ForegroundProperty, B("#E4EBE2")) } });
        // A 220-pixel sidebar column and a page column that takes the rest of the width.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        root.ColumnDefinitions.Add(new ColumnDefinition());
        root.RowDefinitions.Add(new RowDefinition());
        // The second row sizes to the status line; the page row gets all the remaining height.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var side = new DockPanel { Background = B("#0F1713") };
        // The sidebar spans both rows, so the status line sits only under the page.
        Grid.SetRowSpan(side, 2);
        var brand = Label("THE ISLE FENDAFEN", 16, true, "#C6ED81");
        brand.Margin = new Thickness(14, 18, 14, 14);
        DockPanel.SetDock(brand, Dock.Top); side.Children.Add(brand);
        // The account panel is docked before the menu is added, because a DockPanel's last child
        // fills the space left over. The menu therefore takes the middle between the brand and the
        // account.
        DockPanel.SetDock(account, Dock.Bottom); side.Children.Add(account);
        foreach (var section in Sections)
        {
            // The foreach variable is a new variable on each pass, so each lambda selects its own
            // section.
            var item = Button(section, () => Select(section));
            item.HorizontalAlignment = HorizontalAlignment.Stretch; item.HorizontalContentAlignment = HorizontalAlignment.Left; item.Margin = new Thickness(10, 2, 10, 2); item.Tag = section;
            menu.Children.Add(item);
        }
        side.Children.Add(menu);
        root.Children.Add(side);
        Grid.SetColumn(pageHost, 1); root.Children.Add(pageHost);
        status.Margin = new Thickness(20, 6, 20, 8);
        Grid.SetColumn(status, 1); Grid.SetRow(status, 1); root.Children.Add(status);
        Content = root;

        // Status messages from the map view go straight to the status line.
        Map.Status += text => status.Text = text;
        // Reads the newest pin, so Config.Pins must already hold the added pin when Changed fires;
        // [^1] throws on an empty list.
        Map.Changed += () => status.Text = "Đã ghim " + Config.Pins[^1].Name + ".";
        refresher.Tick += async (_, _) =>
        {
            // Stopped while a refresh runs, so a slow server never stacks requests.
            refresher.Stop();
            // A failed refresh only shows its message; the finally still restarts the timer.
            try { await Refresh(); }
            catch (Exception ex) { status.Text = ex.Message; }
            finally { refresher.IsEnabled = api.Authenticated; }
        };
        talkTimer.Tick += (_, _) =>
        {
            // Example: T goes down, so down is true and talkKey is false, and Talk(true) runs
            // once. Later ticks see no change and return. Releasing T sends Talk(false).
            var down = NativeWindows.KeyDown(NativeWindows.VkT);
            // With no client, talkKey is left as it is; StopVoice resets it to false.
            if (voice is null || down == talkKey) return;
            talkKey = down; voice.Talk(down); drawVoice?.Invoke();
        };
        // Start-up work waits for Loaded: the self-test builds this window but never shows it.
        Loaded += async (_, _) =>
        {
            // The native handle exists only once the window has loaded.
            var hwnd = new WindowInteropHelper(this).Handle;
            // The hook is added before registering, so the WM_HOTKEY message can reach Hotkey.
            HwndSource.FromHwnd(hwnd).AddHook(Hotkey);
            // NoRepeat gives one message per press while HOME is held. If registration fails, the
            // window still works but only shows this notice.
            if (!NativeWindows.RegisterHotKey(hwnd, HotkeyId, NativeWindows.NoRepeat, NativeWindows.VkHome)) status.Text = "Phím HOME đang được ứng dụng khác dùng.";
            mini?.Refresh(); mini?.MenuShown(true);
            refresher.IsEnabled = api.Authenticated;
            // Runs last because an accepted update shuts the application down.
            await CheckUpdate();
        };
        Closed += (_, _) =>
        {
            refresher.Stop();
            NativeWindows.UnregisterHotKey(new WindowInteropHelper(this).Handle, HotkeyId);
            mini?.Close();
            // Not awaited; the window finishes closing without waiting for the voice client to be
            // disposed.
            _ = StopVoice();
        };
        // The account panel is drawn before the first page, which is always Map.
        DrawAccount();
        Select("Map");
    }

    public void Select(string section)
    {
        // Kept so Signed can rebuild the same page after the sign-in state changes.
        current = section;
        pageHost.Content = section switch
        {
            "Map" => MapPage(),
            "Dinosaur" => Dinosaur203(),
            "Garage" => Garage(),
            "Edit Skin" => EditSkin(),
            "Voice" => VoicePage(),
            "Teleport" => Teleport(),
            "Killfeed" => Feed(false),
            "Leaderboard" => Feed(true),
            "Donate" => Donate(),
            // Cài đặt, and any name not above.
            _ => SettingsPage()
        };
        // Only the button whose Tag equals section is bold; a name that is not in Sections leaves
        // every button normal.
        foreach (var item in menu.Children.OfType<Button>()) item.FontWeight = (string)item.Tag == section ? FontWeights.Bold : FontWeights.Normal;
    }

    /// <summary>Moves the player on the map and the minimap, then redraws Your Dino when that page shows.</summary>
    async Task Refresh()
    {
        // Guards against a tick that started before sign-out.
        if (!api.Authenticated) return;
        var d = await api.Dashboard();
        var player = ApiService.ParsePlayer(d, DateTimeOffset.UtcNow, true);
        // The map and the minimap get the same parsed player.
        Map.UpdatePlayer(player); mini?.UpdatePlayer(player);
        await RefreshDinosaur203();
    }

    /// <summary>Draws the Steam state and the sign-in or sign-out button; both redraw the current page.</summary>
    void DrawAccount()
    {
        // Rebuilt from scratch on each call, because the label and the button both depend on
        // api.Authenticated.
        account.Children.Clear();
        account.Children.Add(Label(api.Authenticated ? "Steam · Đã đăng nhập" : "Steam · Chưa đăng nhập", 12, true, api.Authenticated ? "#C6ED81" : "#E8A29C"));
        // Sign-out clears the stored secret, replaces the service and drops the voice client
        // without waiting for it. Sign-in stores the cookie before building the new service.
        account.Children.Add(api.Authenticated
            ? Button("Đăng xuất", () => { SecretStore.Clear(); api = new ApiService(""); _ = StopVoice(); Signed("Đã đăng xuất."); })
            : AsyncButton("Đăng nhập Steam", async () => { var cookie = await DesktopAuth.LoginAsync(); SecretStore.Write(cookie); api = new ApiService(cookie); Signed("Đã đăng nhập Steam."); }));
    }
    /// <summary>
    /// The current page is rebuilt because pages such as Voice and Edit Skin choose what to show
    /// from api.Authenticated when they are built.
    /// </summary>
    void Signed(string text) { refresher.IsEnabled = api.Authenticated; DrawAccount(); Select(current); status.Text = text; }

    IntPtr Hotkey(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Every other message passes through unhandled.
        if (msg != NativeWindows.WmHotkey || wParam.ToInt32() != HotkeyId) return IntPtr.Zero;
        handled = true;
        // WindowState is set back to Normal after Show so that a minimized menu comes back, and
        // Activate brings it in front of the game.
        if (IsVisible) Hide(); else { Show(); WindowState = WindowState.Normal; Activate(); }
        // The minimap is told the new visibility after each toggle.
        mini?.MenuShown(IsVisible);
        return IntPtr.Zero;
    }

    /// <summary>A newer version is offered; its setup is started and this app closes, since the setup won't replace a running app.</summary>
    async Task CheckUpdate()
    {
        try
        {
            // A null result means there is no newer version than the running assembly's version.
            if (await UpdateService.Check(api, typeof(MainWindow).Assembly.GetName().Version!) is not { } update) return;
            if (!Confirm("Đã có phiên bản " + update.Version + ". Tải về và cài đặt ngay?")) return;
            status.Text = "Đang tải bản cập nhật…";
            var setup = await UpdateService.Download(api, update.Url);
            // UseShellExecute lets the shell open the downloaded setup file.
            Process.Start(new ProcessStartInfo(setup) { UseShellExecute = true });
            Application.Current.Shutdown();
        }
        catch (Exception ex) { status.Text = "Không cập nhật được · " + ex.Message; }
    }

    UIElement MapPage()
    {
        // Map is the same control on every build, and a WPF element can have only one parent, so
        // it is taken out of the previous page's grid before being added to this one.
        Detach(Map);
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(270) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var side = Panel("Map", "Kéo để di chuyển, lăn chuột để phóng to, bấm để ghim điểm.");
        var tools = new WrapPanel();
        tools.Children.Add(Button("Fit", Map.Fit));
        // Turns following back on and forces a redraw without waiting for the next update.
        tools.Children.Add(Button("Follow", () => { Map.Follow = true; Map.InvalidateVisual(); }));
        side.Children.Add(tools);
        side.Children.Add(Label("TÌM ĐỊA ĐIỂM", 10, true, "#8BCF39"));
        var search = new TextBox { Margin = new Thickness(3, 4, 3, 4) };
        var results = new StackPanel();
        search.TextChanged += (_, _) =>
        {
            results.Children.Clear();
            var text = search.Text.Trim();
            // Whitespace alone clears the list and searches nothing.
            if (text.Length == 0) return;
            // Matches are case-insensitive substrings, capped at the first 12 in Data.Search
            // order. For example, "ba" lists at most 12 buttons.
            foreach (var point in Map.Data.Search.Where(p => p.Name.Contains(text, StringComparison.OrdinalIgnoreCase)).Take(12))
                results.Children.Add(Button(point.Name, () => Map.Locate(point)));
        };
        side.Children.Add(search); side.Children.Add(results);
        side.Children.Add(Label("LỚP BẢN ĐỒ", 10, true, "#8BCF39"));
        foreach (var def in MapData.Definitions)
        {
            var box = new CheckBox { Content = def.Text, IsChecked = Config.Layers.Contains(def.Id), Margin = new Thickness(3, 4, 3, 4) };
            box.Click += (_, _) =>
            {
                // Every click is saved to the settings at once and the map is redrawn with the new
                // layer set.
                if (box.IsChecked == true) Config.Layers.Add(def.Id); else Config.Layers.Remove(def.Id);
                Config.Save(); Map.InvalidateVisual();
            };
            side.Children.Add(box);
        }
        grid.Children.Add(Scroll(side));
        Grid.SetColumn(Map, 1); grid.Children.Add(Map);
        return grid;
    }

    /// <summary>The 207 Edit Skin page; LoadSkinEditor fills _skinContent.</summary>
    UIElement EditSkin()
    {
        var page = Panel("Edit Skin", "YOUR DINO · Chỉnh màu skin của dinosaur đang chơi. Preview / Apply / Revert theo quyền từ server.");
        // These fields are assigned again on every build, so the handlers and SetInteractionState
        // work on the controls of the page now shown.
        _skinReload = AsyncButton("↻ Load Current", LoadSkinEditor);
        _skinReset = Button("Reset chỉnh sửa", () =>
        {
            if (_skinOriginal is null) return;
            // Restores a deep copy, so further edits to _skinState cannot change the loaded
            // original.
            _skinState = (JsonObject)_skinOriginal.DeepClone(); RenderSkinShell();
            _skinNotice.Text = "Đã khôi phục skin lúc tải.";
        });
        _skinPreview = SkinAction("Preview", "skinPreview", "/app/api/user/skin/preview");
        _skinApply = SkinAction("Apply", "skinApply", "/app/api/user/skin/apply");
        _skinRevert = SkinAction("Revert", "skinRevert", "/app/api/user/skin/revert");
        _skinNotice = Label("", 12, false, "#E4EBE2");
        _skinContent = new StackPanel();
        var actions = new WrapPanel();
        foreach (var button in new[] { _skinReload, _skinReset, _skinPreview, _skinApply, _skinRevert }) actions.Children.Add(button);
        page.Children.Add(actions); page.Children.Add(_skinNotice); page.Children.Add(_skinContent);
        // Sets the buttons' enabled state before the load starts.
        SetInteractionState();
        // The load is not awaited, so the page appears at once and fills in when the reply
        // arrives.
        if (api.Authenticated) _ = LoadSkinEditor(); else _skinNotice.Text = "Đăng nhập Steam để xem Edit Skin.";
        return Scroll(page);
    }
    /// <summary>
    /// Sends the edited state. It shares _skinBusy with LoadSkinEditor, so one request runs at a
    /// time; SetInteractionState decides when the button is enabled, so it is not an AsyncButton.
    /// </summary>
    Button SkinAction(string text, string route, string path) => Button(text, async () =>
    {
        // A click during another request, or before a state is loaded, does nothing.
        if (_skinBusy || _skinState is null) return;
        _skinBusy = true; SetInteractionState();
        var done = false;
        try
        {
            var reply = await api.SendRoute(route, path, new ApiService.Payload<JsonObject>(_skinState));
            // The server's non-empty message is shown; otherwise a generic "sent" text with the
            // button's name.
            _skinNotice.Text = reply.Text("message") is { Length: > 0 } message ? message : "Đã gửi " + text + ".";
            done = true;
        }
        catch (Exception ex) { _skinNotice.Text = text + " lỗi · " + ex.Message; }
        finally { _skinBusy = false; SetInteractionState(); }
        // A revert changes the skin in game, so the editor loads it again and keeps the reply in view.
        if (done && route == "skinRevert") { var said = _skinNotice.Text; await LoadSkinEditor(); _skinNotice.Text = said + " · " + _skinNotice.Text; }
    });

    UIElement VoicePage()
    {
        var page = Panel("Voice", "Voice chat trong server bằng phiên Steam của APP.");
        // When signed out, only a hint is shown, and drawVoice keeps any earlier value.
        if (!api.Authenticated) { page.Children.Add(Label("Đăng nhập Steam để dùng Voice.", 14, false, "#97A99F")); return Scroll(page); }
        var actions = new WrapPanel();
        actions.Children.Add(AsyncButton("Kết nối", ConnectVoice));
        actions.Children.Add(AsyncButton("Ngắt kết nối", StopVoice));
        page.Children.Add(actions);
        var info = new StackPanel();
        page.Children.Add(Card(info, 16, "#111A16"));
        // Reads voice each time it runs, so the same lambda shows connect, disconnect and peer
        // changes.
        drawVoice = () =>
        {
            info.Children.Clear();
            info.Children.Add(Label(voice is null ? "Chưa kết nối" : voice.State, 16, true, "#C6ED81"));
            info.Children.Add(Label(voice?.Talking == true ? "● Đang nói" : "Giữ T để nói (push-to-talk)", 12, true, voice?.Talking == true ? "#F2C46D" : "#97A99F"));
            info.Children.Add(Label("TRONG PHÒNG", 10, true, "#8BCF39"));
            // With no client the peer list is empty.
            foreach (var peer in voice?.Peers ?? []) info.Children.Add(Label(peer, 13, false, "#E4EBE2"));
        };
        drawVoice();
        return Scroll(page);
    }
    async Task ConnectVoice()
    {
        // Any earlier client is disposed first, so at most one connection exists.
        await StopVoice();
        // voice is set before Connect so that the StopVoice in the catch disposes this client.
        var client = voice = new VoiceClient(api);
        // Changed comes from the client's threads.
        client.Changed += () => Dispatcher.InvokeAsync(() => drawVoice?.Invoke());
        try { await client.Connect(); }
        catch { await StopVoice(); throw; }
        // Push-to-talk polling starts only after a successful connect.
        talkTimer.Start(); drawVoice?.Invoke();
    }
    async Task StopVoice()
    {
        // The timer stops before disposal, so no tick can call Talk on a client that is closing.
        talkTimer.Stop(); talkKey = false;
        // voice is cleared before the await, so a second StopVoice sees null and does not dispose
        // the client again.
        if (voice is { } client) { voice = null; await client.DisposeAsync(); }
        drawVoice?.Invoke();
    }
}
