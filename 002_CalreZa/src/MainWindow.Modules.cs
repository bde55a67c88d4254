/*
 * Builds several views of the main window: the player's current dinosaur, a garage of stored
 * dinosaurs, teleport codes exchanged between friends, the leaderboard or killfeed, and a donation
 * page. Builders return a scrolled panel and start their loaders without awaiting them, so each
 * loader catches its own exceptions and draws the error as a label. Loaders fetch from api and
 * rebuild a given panel from the returned JSON. Action buttons ask for confirmation, send one
 * request, write the server's message to status and then reload the same panel so it shows the
 * server's new state.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace CalreZa;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds playerPanel from the dashboard's "player" object: identity on the left and a stats
    /// card on the right, nutrients and mutations beneath, then a final card. When "player" is
    /// missing or not an object, only the two header labels and a notice are drawn.
    /// </summary>
    private async Task LoadYourDino()
    {
        try
        {
            var data = await api.Dashboard();
            // The view may have changed while the request was pending; returning here keeps a late
            // response from redrawing playerPanel after the Dinosaur view is no longer current,
            // and the catch block repeats the same check.
            if (current != "Dinosaur") return;
            playerPanel.Children.Clear();
            playerPanel.Children.Add(Label("CURRENT DINO", 10, true, "#8BCF39"));
            playerPanel.Children.Add(Label("Your Dino", 24, true, "#EEF2ED"));
            if (!data.TryGetProperty("player", out var p) || p.ValueKind != JsonValueKind.Object)
            {
                playerPanel.Children.Add(Label("Chưa có dinosaur đang online.", 14, false, "#97A99F"));
                return;
            }
            // An empty species falls back to className; if both are empty, the label below shows
            // "Dinosaur".
            var species = p.Text("species"); if (species.Length == 0) species = p.Text("className");
            var name = p.Text("name");
            var dinoGrid = new Grid { Margin = new Thickness(0, 8, 0, 6) };
            dinoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.15, GridUnitType.Star) });
            dinoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.0, GridUnitType.Star) });
            var identity = new StackPanel { Margin = new Thickness(4, 4, 18, 4) };
            identity.Children.Add(Label(species.Length == 0 ? "Dinosaur" : species, 24, true, "#C6ED81"));
            if (name.Length > 0) identity.Children.Add(Label(name, 12, false, "#97A99F"));
            dinoGrid.Children.Add(identity);

            var statsPanel = new StackPanel();
            // Growth gets a fixed maximum of 1, while the other rows take their maximum from the
            // matching max field in the payload.
            Stat203(statsPanel, "Growth", JNum(p, new[] { "growth" }), 1, "#8BCF39", true);
            Stat203(statsPanel, "Health", JNum(p, new[] { "health" }), JNum(p, new[] { "maxHealth" }), "#FF5964", false);
            Stat203(statsPanel, "Hunger", JNum(p, new[] { "hunger" }), JNum(p, new[] { "maxHunger" }), "#FFAE18", false);
            Stat203(statsPanel, "Thirst", JNum(p, new[] { "thirst" }), JNum(p, new[] { "maxThirst" }), "#13B9FF", false);
            // Stamina is the only optional row: it is added only when the payload yields a value,
            // whereas the rows above are added even when JNum returns null.
            if (JNum(p, new[] { "stamina" }) is not null) Stat203(statsPanel, "Stamina", JNum(p, new[] { "stamina" }), JNum(p, new[] { "maxStamina" }), "#A985FF", false);
            var statsCard = Card(statsPanel, 16, "#111721");
            Grid.SetColumn(statsCard, 1);
            dinoGrid.Children.Add(statsCard);
            playerPanel.Children.Add(dinoGrid);

            var detailGrid = new Grid { Margin = new Thickness(0, 3, 0, 5) };
            detailGrid.ColumnDefinitions.Add(new ColumnDefinition());
            detailGrid.ColumnDefinitions.Add(new ColumnDefinition());
            var nutrients = new StackPanel();
            nutrients.Children.Add(Label("Nutrients", 16, true, "#E4EBE2"));
            var nutrientRow = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3 };
            // Each nutrient passes two key names to JNum, e.g. nutrientCarb and carbs for Carbs.
            foreach (var (label, value) in new[] { ("Carbs", JNum(p, new[] { "nutrientCarb", "carbs" })), ("Protein", JNum(p, new[] { "nutrientProtein", "protein" })), ("Lipids", JNum(p, new[] { "nutrientLipid", "lipid" })) })
            {
                var tile = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                tile.Children.Add(Label(label, 10, false, "#97A99F"));
                // A missing value shows a dash; otherwise Math.Round uses its default to-even
                // rounding, so 12.5 shows "12" and 13.5 shows "14".
                tile.Children.Add(Label(value is null ? "—" : Math.Round(value.Value).ToString(), 17, true, "#E8EEE9"));
                nutrientRow.Children.Add(tile);
            }
            nutrients.Children.Add(nutrientRow);
            detailGrid.Children.Add(Card(nutrients, 13, "#111A16"));
            var mutations = new StackPanel();
            mutations.Children.Add(Label("Mutations", 16, true, "#E4EBE2"));
            mutations.Children.Add(Label(Mutations203(p), 12, false, "#C7D2CB"));
            var mutationCard = Card(mutations, 13, "#111A16");
            Grid.SetColumn(mutationCard, 1);
            detailGrid.Children.Add(mutationCard);
            playerPanel.Children.Add(detailGrid);

            playerPanel.Children.Add(Prime203Card(p));
        }
        catch (Exception ex) { if (current == "Dinosaur") { playerPanel.Children.Clear(); playerPanel.Children.Add(Label("Không tải được Your Dino · " + ex.Message, 14, false, "#E8A29C")); } }
    }
    /// <summary>
    /// Builds the garage view: a bar with refresh, store and slay buttons above a rows panel that
    /// LoadGarage fills. Store and slay both send an empty body and reload the rows afterwards;
    /// slay also awaits Refresh first.
    /// </summary>
    private UIElement Garage()
    {
        var p = Panel("Garage", "Lưu và quản lý dinosaur. Slay nằm ở Garage như bản cũ; không gộp Cửa hàng/Teleport vào đây.");
        var rows = new StackPanel();
        var bar = new WrapPanel { Margin = new Thickness(0,8,0,10) };
        bar.Children.Add(AsyncButton("↻ Làm mới", async () => await LoadGarage(rows)));
        bar.Children.Add(AsyncButton("Cất Dino vào Garage", async () => { if (Confirm("Cất dinosaur hiện tại vào Garage? Dino đang chơi sẽ được kết thúc sau khi lưu.")) { var r = await api.Send("/app/api/user/garage/store", new { }); status.Text = r.Text("message"); await LoadGarage(rows); } }));
        var kill = AsyncButton("Slay Dino hiện tại", async () => { if (Confirm("Slay sẽ xóa vĩnh viễn Dino hiện tại và KHÔNG lưu vào Garage. Tiếp tục?")) { var r = await api.Send("/app/api/user/dino/kill", new { }); status.Text = r.Text("message"); await Refresh(); await LoadGarage(rows); } });
        kill.Background = B("#351B1B"); kill.Foreground = B("#F48781"); bar.Children.Add(kill);
        p.Children.Add(bar); p.Children.Add(rows);
        // The first load runs only for a session-authenticated user and is not awaited, so the
        // view appears at once and the cards arrive later.
        if (api.Authenticated && Config.AuthMode == "Session") _ = LoadGarage(rows); else rows.Children.Add(Label("Đăng nhập Steam để xem Garage.", 14, false, "#97A99F"));
        return Scroll(p);
    }
    private async Task LoadGarage(StackPanel rows)
    {
        // Rows are cleared before the await, so the list is empty while the dashboard loads and
        // stale cards cannot be clicked, and again after it, so that of two reloads that overlap
        // only the last to arrive is drawn.
        rows.Children.Clear();
        try
        {
            // The same check as in Garage is repeated because the refresh and action buttons call
            // this method directly.
            if (!api.Authenticated || Config.AuthMode != "Session") { rows.Children.Add(Label("Đăng nhập Steam để xem Garage.", 14, false, "#97A99F")); return; }
            var data = await api.Dashboard(); rows.Children.Clear();
            // count is 0 when "garage" is absent or not an array, so the header then reads, for
            // example, "Garage 0/5" with the server's limit.
            var count = data.TryGetProperty("garage", out var arr) && arr.ValueKind == JsonValueKind.Array ? arr.GetArrayLength() : 0;
            rows.Children.Add(Label($"{data.Text("membershipName")}  ·  Garage {count}/{data.Text("garageLimit")}", 14, true, "#C6ED81"));
            // rendered counts drawn cards, so the empty-state card appears both for an empty array
            // and for a missing or non-array "garage".
            int rendered = 0;
            if (data.TryGetProperty("garage", out var list) && list.ValueKind == JsonValueKind.Array)
                foreach (var d in list.EnumerateArray())
                {
                    rendered++;
                    var id = d.Text("id");
                    var species = d.Text("species"); if (species.Length == 0) species = d.Text("className");
                    var name = d.Text("name");
                    // Values with absolute size up to 1.5 are taken as fractions and scaled by
                    // 100, larger ones as percentages already: 0.75 gives "75% Growth", 1.2 gives
                    // "120% Growth", 85 gives "85% Growth"; no value gives "Growth ?".
                    var growth = JNum(d, new[] { "growth" }) is { } g ? $"{Math.Round(Math.Abs(g) <= 1.5 ? g * 100 : g):0}% Growth" : "Growth ?";
                    var card = new Grid { Margin = new Thickness(0,5,0,5) };
                    card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
                    card.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1,GridUnitType.Star) });
                    var info = new StackPanel { Margin = new Thickness(16,0,0,0) };
                    info.Children.Add(Label((species.Length > 0 ? species : "Dinosaur"), 19, true, "#C6ED81"));
                    if (name.Length > 0) info.Children.Add(Label(name, 11, false, "#97A99F"));
                    info.Children.Add(Label(growth, 13, true, "#E4EBE2"));
                    info.Children.Add(Label("Mutations · " + Mutations203(d), 11, false, "#AEBBB3"));
                    info.Children.Add(Prime203Card(d));
                    var actions = new WrapPanel();
                    // id and species are declared inside the loop, so each button's lambda
                    // captures its own entry; id is URL-escaped before it goes into the request
                    // path.
                    actions.Children.Add(AsyncButton("Restore", async () => { if (Confirm("Restore " + species + "? Chỉ được Restore khi Dino đang online CÙNG LOÀI. Không swap/đổi loài.")) { var r = await api.Send("/app/api/user/garage/" + Uri.EscapeDataString(id) + "/restore", new { }); status.Text = r.Text("message"); await LoadGarage(rows); } }));
                    var del = AsyncButton("Xóa", async () => { if (Confirm("Xóa " + species + " khỏi Garage? Không thể hoàn tác.")) { var r = await api.Delete("/app/api/user/garage/" + Uri.EscapeDataString(id)); status.Text = r.Text("message"); await LoadGarage(rows); } }); del.Background = B("#351B1B"); del.Foreground = B("#F48781");
                    actions.Children.Add(del); info.Children.Add(actions); Grid.SetColumn(info,1);
                    card.Children.Add(info);
                    rows.Children.Add(Card(card, 12, "#111A16"));
                }
            if (rendered == 0) rows.Children.Add(Card(Label("Garage đang trống. Cất dinosaur hiện tại để lưu vào Garage.", 14, false, "#97A99F"), 20, "#111A16"));
        }
        catch (Exception ex) { rows.Children.Clear(); rows.Children.Add(Label("Không tải được Garage · " + ex.Message, 14, false, "#E8A29C")); }
    }
    /// <summary>
    /// Makes no request; it only replaces rows with a fixed notice, and the awaited task is already
    /// complete, so the method finishes synchronously.
    /// </summary>
    private async Task LoadShop(StackPanel rows)
    {
        rows.Children.Clear(); rows.Children.Add(Label("Cửa hàng không nằm trong Garage ở giao diện 1.0.31.", 13, false, "#97A99F"));
        await Task.CompletedTask;
    }
    /// <summary>
    /// The message box is modal, so the calling handler waits here; only Yes returns true, and
    /// closing the box counts as No.
    /// </summary>
    private static bool Confirm(string text) => System.Windows.MessageBox.Show(text, "THE ISLE FENDAFEN", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes;
    /// <summary>
    /// Adds one label per property whose name is a key in FieldNames, using the mapped display name
    /// and the raw value's text, in the JSON's own order. Unmapped properties and non-object items
    /// add nothing.
    /// </summary>
    private static void Fields(Panel p, JsonElement item)
    {
        if (item.ValueKind != JsonValueKind.Object) return;
        foreach (var prop in item.EnumerateObject()) if (FieldNames.TryGetValue(prop.Name, out var n)) p.Children.Add(Label(n + ": " + prop.Value.ToString(), 14, false, "#E4EBE2"));
    }
    /// <summary>
    /// Builds two side-by-side cards: the left creates a one-time code for this player, and the
    /// right redeems a friend's code.
    /// </summary>
    private UIElement Teleport()
    {
        var p = Panel("Dịch chuyển tới bạn bè", "TRAVEL · Tạo mã 6 số của bạn hoặc nhập mã bạn bè. Teleport là module riêng, không nằm trong Cửa hàng.");
        var row = new Grid{ Margin = new Thickness(0,14,0,0) }; row.ColumnDefinitions.Add(new ColumnDefinition()); row.ColumnDefinitions.Add(new ColumnDefinition());
        var code = new StackPanel(); code.Children.Add(Label("⌖", 30, true, "#C6ED81")); code.Children.Add(Label("Mã của tôi", 18, true, "#E4EBE2"));
        code.Children.Add(Label("Tạo mã 6 số rồi gửi cho bạn. Mã chỉ dùng một lần.", 11, false, "#97A99F"));
        var codeText = Label("— — — — — —",31,true,"#C6ED81"); codeText.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;
        var timerText = Label("Chưa tạo mã",11,false,"#97A99F"); timerText.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;
        code.Children.Add(codeText); code.Children.Add(timerText);
        var codeButtons=new WrapPanel{HorizontalAlignment=System.Windows.HorizontalAlignment.Stretch};
        // Only the first six digits of the returned code are kept and shown spaced, e.g. "482913"
        // becomes "4 8 2 9 1 3"; with fewer than six digits the placeholder is restored. A missing
        // expiresAt shows a fixed six-hour note instead.
        codeButtons.Children.Add(AsyncButton("Tạo mã 1 lần",async()=>{var r=await api.Send("/app/api/user/teleport/code",new{});var six=new string(r.Text("code").Where(char.IsDigit).Take(6).ToArray());codeText.Text=six.Length==6?string.Join(" ",six.ToCharArray()):"— — — — — —";timerText.Text=string.IsNullOrEmpty(r.Text("expiresAt"))?"Hiệu lực tối đa 6 giờ":"Hết hạn: "+r.Text("expiresAt");status.Text=r.Text("message");}));
        // The code is read back from the displayed text with the spaces stripped; while the
        // placeholder is shown, no digits are found and nothing is copied.
        codeButtons.Children.Add(Button("Sao chép",()=>{var six=new string(codeText.Text.Where(char.IsDigit).ToArray());if(six.Length==6){System.Windows.Clipboard.SetText(six);status.Text="Đã sao chép mã Teleport.";}}));
        code.Children.Add(codeButtons);
        row.Children.Add(Card(code, 18, "#111A16"));
        var input = new StackPanel(); input.Children.Add(Label("➜",30,true,"#C6ED81")); input.Children.Add(Label("Teleport tới bạn",18,true,"#E4EBE2"));
        input.Children.Add(Label("Nhập mã 6 số mà bạn của bạn vừa gửi.",11,false,"#97A99F"));
        var box = new TextBox{ MaxLength=11, FontSize=25, Width=220, HorizontalAlignment=System.Windows.HorizontalAlignment.Left, Margin=new Thickness(3,14,3,10), ToolTip="000000" }; input.Children.Add(box);
        // Non-digits are dropped before the length check, so pasted text such as "48 29 13" is
        // accepted; MaxLength leaves room for the spaced form shown, e.g. "4 8 2 9 1 3". The thrown
        // exception is left to AsyncButton to report.
        input.Children.Add(AsyncButton("Dịch chuyển tới bạn", async () => { var six = new string(box.Text.Where(char.IsDigit).Take(6).ToArray()); if(six.Length!=6) throw new InvalidOperationException("Nhập đủ mã 6 số."); if(!Confirm("Dịch chuyển tới người tạo mã này?"))return; var r=await api.Send("/app/api/user/teleport/redeem", new{code=six}); status.Text=string.IsNullOrEmpty(r.Text("message"))?(r.Yes("teleported")?"Đã Teleport thành công.":"Đã gửi lệnh Teleport."):r.Text("message"); }));
        var redeem = Card(input, 18, "#111A16"); Grid.SetColumn(redeem,1); row.Children.Add(redeem); p.Children.Add(row);
        return Scroll(p);
    }
    private UIElement Feed(bool leaderboard)
    {
        var body = new StackPanel();
        // RenderLeaderboardPage serves both feeds: it clears body, fetches the feed in full and
        // draws it, starting with all species on the leaderboard.
        Task load() => RenderLeaderboardPage(body, leaderboard, "");
        var p = Panel(leaderboard ? "Leaderboard" : "Killfeed", leaderboard ? "Xếp hạng người chơi theo dữ liệu server." : "Sự kiện hạ gục trực tiếp từ game."); p.Children.Add(body);
        // The load is started without awaiting, so the panel is returned at once and body fills in
        // when the feed arrives.
        _ = load(); return Scroll(p);
    }
    /// <summary>
    /// Reads donate-config.json from disk each time the view is built; a missing file or invalid
    /// JSON throws from this method rather than being shown as a label.
    /// </summary>
    private UIElement Donate()
    {
        var p=Panel("Ủng hộ THE ISLE FENDAFEN","Hỗ trợ chi phí VPS, Voice, bản đồ và phát triển tính năng.");
        using var doc = JsonDocument.Parse(File.ReadAllText(MapData.Asset("donate-config.json")));
        var r=doc.RootElement;
        var grid=new Grid{Margin=new Thickness(0,12,0,0)}; grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(340)}); grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
        var qr=new StackPanel(); qr.Children.Add(new System.Windows.Controls.Image{Source=MapData.Load("donate-qr.png"),Width=300,Height=300,Stretch=System.Windows.Media.Stretch.Uniform,HorizontalAlignment=System.Windows.HorizontalAlignment.Center}); qr.Children.Add(Label("Quét mã QR để chuyển khoản",11,false,"#97A99F"));
        grid.Children.Add(Card(qr,14,"#111A16"));
        var info=new StackPanel{Margin=new Thickness(12,0,0,0)};
        // The account number is stored in a string here because the copy button's lambda runs
        // after the using declaration has disposed doc at the end of the method.
        info.Children.Add(Label("THÔNG TIN CHUYỂN KHOẢN",10,true,"#8BCF39")); info.Children.Add(Label(r.Text("accountName"),22,true,"#E4EBE2")); var account=r.Text("accountNumber"); info.Children.Add(Label(account,30,true,"#C6ED81"));
        // Bank name, branch and transfer note are shown only when non-empty, while account name,
        // account number and message are always added, even as empty labels.
        if(r.Text("bankName").Length>0) info.Children.Add(Label(r.Text("bankName"),13,true,"#E4EBE2"));
        if(r.Text("branch").Length>0) info.Children.Add(Label(r.Text("branch"),11,false,"#97A99F"));
        if(r.Text("transferNote").Length>0) info.Children.Add(Label("Nội dung · " + r.Text("transferNote"),12,false,"#C7D2CB"));
        info.Children.Add(Button("Sao chép số tài khoản",()=>{System.Windows.Clipboard.SetText(account);status.Text="Đã sao chép số tài khoản.";}));
        info.Children.Add(Label(r.Text("message"),12,false,"#97A99F"));
        var infoCard=Card(info,20,"#111A16"); Grid.SetColumn(infoCard,1); grid.Children.Add(infoCard); p.Children.Add(grid);
        return Scroll(p);
    }
}
