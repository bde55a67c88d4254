/*
 * Builds three pages of the main window as WPF element trees assembled in code. SettingsPage seeds
 * its controls from Config and writes them back only when the save button is clicked. Skin and
 * Skin203 both fetch the current skin as a JsonObject from api.CurrentSkin and pass it to
 * RenderSkinColors. RenderSkinColors turns each complete _r/_g/_b group into a swatch with sliders
 * and each other top-level finite number into a text box, all writing back into that same object.
 * SkinFields adds checkboxes and nested fields, and MergeSkin copies kind-matching values between
 * skin objects. Skin203 also keeps an untouched copy for reset and sends the edited object to the
 * preview and apply calls, with revert also available, while busySkin keeps those calls from
 * overlapping.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace CalreZa;

public partial class MainWindow : Window
{
    /// <summary>
    /// Only the save button's handler copies control values into Config. The reset-position button
    /// is the one exception: it saves immediately.
    /// </summary>
    private UIElement SettingsPage()
    {
        var root = Panel("Cài đặt", "Thiết lập Overlay/Minimap theo kiểu 1.0.31. Không có key/token thủ công.");
        var grid = new Grid { Margin = new(0, 12, 0, 0) };
        grid.ColumnDefinitions.Add(new()); grid.ColumnDefinitions.Add(new());
        var left = new StackPanel();
        left.Children.Add(Label("MINIMAP", 10, true, "#8BCF39"));
        var miniCheck = new CheckBox { Content = "Hiện minimap", IsChecked = Config.Mini, Margin = new(3, 7, 3, 7) };
        var game = new CheckBox { Content = "Chỉ hiện khi The Isle được chọn", IsChecked = Config.GameOnly, Margin = new(3, 7, 3, 7) };
        left.Children.Add(miniCheck); left.Children.Add(game);
        left.Children.Add(Label("Kích thước", 11, false, "#97A99F"));
        // If Config.Size is not 220, 260 or 300, nothing is selected, and the save handler then
        // falls back to 260.
        var size = new ComboBox { ItemsSource = new[] { 220, 260, 300 }, SelectedItem = Config.Size, Width = 220, HorizontalAlignment = HorizontalAlignment.Left };
        left.Children.Add(size);
        left.Children.Add(Label("Vị trí", 11, false, "#97A99F"));
        // choices and keys are parallel arrays: the selected index picks the key stored in
        // Config.Corner, e.g. index 2 stores "tr".
        var choices = new[] { "Trên trái", "Dưới trái", "Trên phải", "Dưới phải" }; var keys = new[] { "tl", "bl", "tr", "br" };
        // An unknown stored corner gives IndexOf -1, which Math.Max turns into index 0, the "tl"
        // entry.
        var corner = new ComboBox { ItemsSource = choices, SelectedIndex = Math.Max(0, Array.IndexOf(keys, Config.Corner)), Width = 220, HorizontalAlignment = HorizontalAlignment.Left };
        left.Children.Add(corner);
        left.Children.Add(Label("Mở menu rồi kéo minimap để đặt vị trí. Vị trí tự lưu.", 11, false, "#97A99F"));
        // Clears the dragged position and saves at once, without waiting for the save button. mini
        // may be null, in which case only Config changes.
        left.Children.Add(Button("Đặt lại vị trí minimap", () => { Config.MiniX = null; Config.MiniY = null; Config.Save(); mini?.Refresh(); }));
        grid.Children.Add(Card(left, 18, "#111A16"));
        var right = new StackPanel();
        right.Children.Add(Label("HIỂN THỊ", 10, true, "#8BCF39"));
        right.Children.Add(Label("Độ đậm Minimap", 11, false, "#97A99F"));
        // The range is 0.4 to 1, and WPF coerces a stored value outside it into the range. Saving
        // then writes the coerced value.
        var opacity = new Slider { Minimum = .4, Maximum = 1, Value = Config.Opacity, Width = 280, HorizontalAlignment = HorizontalAlignment.Left };
        right.Children.Add(opacity);
        var dark = new CheckBox { Content = "Map nền tối", IsChecked = Config.Dark, Margin = new(3, 8, 3, 8) };
        right.Children.Add(dark);
        right.Children.Add(Label("HOME · bật/tắt menu", 12, true, "#E4EBE2"));
        right.Children.Add(Label("T · Push-to-talk Voice", 12, true, "#E4EBE2"));
        right.Children.Add(Label("Windows 10–11 x64 · " + typeof(MainWindow).Assembly.GetName().Version?.ToString(), 10, false, "#97A99F"));
        var rightCard = Card(right, 18, "#111A16"); Grid.SetColumn(rightCard, 1); grid.Children.Add(rightCard);
        root.Children.Add(grid);
        var acct = new StackPanel();
        acct.Children.Add(Label("TÀI KHOẢN & SERVER", 10, true, "#8BCF39"));
        // The text requires both Authenticated and Session mode, while the colour depends on
        // Authenticated alone.
        acct.Children.Add(Label(api.Authenticated && Config.AuthMode == "Session" ? "Steam · Đã đăng nhập" : "Steam · Chưa đăng nhập", 14, true, api.Authenticated ? "#C6ED81" : "#E8A29C"));
        acct.Children.Add(Label("Map / Garage / Edit Skin / Voice dùng chung phiên Steam của APP. Không nhập token trong Cài đặt.", 11, false, "#97A99F"));
        root.Children.Add(Card(acct, 16, "#111A16"));
        root.Children.Add(Button("Lưu cài đặt", () =>
        {
            // A null size selection saves 260. Unchecked or indeterminate boxes save false.
            Config.Mini = miniCheck.IsChecked == true; Config.GameOnly = game.IsChecked == true; Config.Size = (int)(size.SelectedItem ?? 260);
            // This comparison runs before Corner is overwritten, so choosing a different corner
            // clears the dragged position. Clamp maps a SelectedIndex of -1 to 0.
            if (Config.Corner != keys[Math.Clamp(corner.SelectedIndex, 0, 3)]) { Config.MiniX = null; Config.MiniY = null; }
            Config.Corner = keys[Math.Clamp(corner.SelectedIndex, 0, 3)]; Config.Opacity = opacity.Value; Config.Dark = dark.IsChecked == true;
            // Config is saved before mini and Map are redrawn.
            Config.Save(); mini?.Refresh(); Map.InvalidateVisual(); status.Text = "Đã lưu cài đặt.";
        }));
        return Scroll(root);
    }

    /// <summary>
    /// The editors built here change only the in-memory JsonObject; this page has no control that
    /// sends it to the server.
    /// </summary>
    private UIElement Skin()
    {
        var root = Panel("Edit Skin", "YOUR DINO · Giao diện màu dạng ô như bản cũ. Load Current hoạt động; Preview/Apply/Revert vẫn khóa cho tới khi Native Skin được xác minh.");
        var host = new StackPanel();
        root.Children.Add(host);
        // Used by both the button and the initial load. It replaces host's content each time, so
        // repeated loads do not stack, and every failure inside the try is shown in host rather
        // than rethrown.
        async Task LoadCurrent()
        {
            host.Children.Clear();
            host.Children.Add(Label("Đang tải skin hiện tại…", 14, false, "#97A99F"));
            try
            {
                var loaded = await api.CurrentSkin();
                // A non-object, or an object with no properties, counts as missing data. throw
                // new(...) creates a plain Exception whose message the catch shows.
                if (loaded is not JsonObject state || state.Count == 0) throw new("Không có dữ liệu skin hiện tại.");
                var species = (string?)loaded["species"] ?? "Unknown";
                host.Children.Clear();
                var speciesRow = new DockPanel { Margin = new(2, 14, 2, 4) };
                speciesRow.Children.Add(Label("DINO SKIN CUSTOMIZATION", 11, true, "#8BCF39"));
                speciesRow.Children.Add(Label(species.ToUpperInvariant(), 17, true, "#DDF1C9"));
                host.Children.Add(speciesRow);
                host.Children.Add(Label("Edit Skin lấy giá trị-config từ " + species, 13, false, "#B2BDB3"));
                host.Children.Add(Label("Save/Revert SkinLibrary của " + species + " (" + state.Count + " dòng)", 12, false, "#E4EBE2"));
                // RenderSkinColors and SkinFields share state, so edits in either land in the same
                // object. SkinFields runs with numbers false because top-level numbers already got
                // sliders or boxes; here it adds checkboxes and nested objects.
                RenderSkinColors(host, state);
                host.Children.Add(Label("", 6, false, "#97A99F"));
                host.Children.Add(Label("KIỂU / THUỘC TÍNH", 16, true, "#E4EBE2"));
                var fields = new StackPanel();
                SkinFields(fields, state, "", false);
                host.Children.Add(Card(fields, 16, "#0F1712", "#18271F"));
            }
            catch (Exception ex)
            {
                host.Children.Clear();
                // Only an HttpRequestException with status 404 gets the not-supported text. Every
                // other failure gets the generic text, followed by the raw message two labels
                // down.
                host.Children.Add(Label((ex as HttpRequestException)?.StatusCode == System.Net.HttpStatusCode.NotFound
                                        ? "Server chưa hỗ trợ xem skin hiện tại."
                                        : "Không tải được skin hiện tại.", 14, true, "#E5C17D"));
                host.Children.Add(Label("Bạn vẫn có thể dán giá trị JSON-like bên dưới.", 12, false, "#97A99F"));
                host.Children.Add(Label(ex.Message, 11, false, "#85827E"));
            }
        }
        // Insert at index 2 needs root to already hold at least two children; otherwise it throws.
        root.Children.Insert(2, AsyncButton("↻ Load Current", LoadCurrent));
        // The discarded task is safe to ignore only because LoadCurrent catches exceptions from
        // the fetch and rendering itself.
        if (api.Authenticated && Config.AuthMode == "Session") _ = LoadCurrent();
        else host.Children.Add(Label("Đăng nhập Steam để xem Edit Skin.", 14, false, "#97A99F"));
        return Scroll(root);
    }

    /// <summary>
    /// Example: "skin_body_main" becomes "Body Main". ToTitleCase leaves words written entirely in
    /// capitals unchanged.
    /// </summary>
    static string SkinName(string raw) => CultureInfo.GetCultureInfo("vi-VN").TextInfo.ToTitleCase(raw.Replace("skin_", "", StringComparison.OrdinalIgnoreCase).Replace("_", " "));
    static bool NodeNum(JsonObject o, string key, out double value)
    {
        // Returns false for a missing key, a non-value node, a value not readable as double, NaN
        // or infinity. value is 0 whenever it returns false.
        value = 0; return o[key] is JsonValue v && v.TryGetValue<double>(out value) && double.IsFinite(value);
    }
    /// <summary>
    /// Only appends to host, so a caller that re-renders must remove the earlier output first.
    /// Colour edits are written back into state on the same scale they were read in.
    /// </summary>
    static void RenderSkinColors(StackPanel host, JsonObject state)
    {
        var colorHead = new DockPanel { Margin = new(2, 10, 2, 4) };
        colorHead.Children.Add(Label("MÀU SẮC", 17, true, "#EEF2ED"));
        host.Children.Add(colorHead);
        var chips = new WrapPanel();
        // ToArray snapshots the keys before any setter writes to state. Only the _r suffix is
        // matched case-insensitively; _g and _b are built in lower case, so a key X_R needs X_g
        // and X_b.
        foreach (var rk in state.Select(x => x.Key).Where(k => k.EndsWith("_r", StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            var prefix = rk[..^2];
            var gk = prefix + "_g"; var bk = prefix + "_b";
            // A group with a missing or non-numeric partner is skipped. The field list below also
            // skips every _r/_g/_b key, so such channels get no editor anywhere.
            if (!NodeNum(state, rk, out double r) || !NodeNum(state, gk, out double g) || !NodeNum(state, bk, out double b)) continue;
            // The scale is chosen once per group: if every channel is at most 1.5, values are read
            // as 0–1, otherwise as 0–255. E.g. r=0.5, g=0.2, b=1 gives max 1 and shows 128, 51,
            // 255; r=200 gives max 255 and shows 200. A 0–255 colour such as (1,1,0) is read on
            // the 0–1 scale.
            double max = Math.Max(r, Math.Max(g, b)) <= 1.5 ? 1d : 255d;
            var card = new StackPanel { Width = 330 };
            var swatch = new Border { Width = 64, Height = 64, CornerRadius = new(9), BorderBrush = B("#46554D"), BorderThickness = new(1), HorizontalAlignment = HorizontalAlignment.Left, Margin = new(3, 4, 3, 8) };
            card.Children.Add(Label(SkinName(prefix), 14, true, "#E4EBE2"));
            card.Children.Add(swatch);
            // Paint reads the captured r, g, b, which the setters update, so the swatch follows
            // the latest edit. The clamp keeps out-of-range stored values within byte range.
            void Paint() => swatch.Background = new SolidColorBrush(Color.FromArgb(0xFF, (byte)Math.Round(Math.Clamp(r / max * 255, 0, 255)), (byte)Math.Round(Math.Clamp(g / max * 255, 0, 255)), (byte)Math.Round(Math.Clamp(b / max * 255, 0, 255))));
            // Each row pairs a 0–255 slider with a text box, and both write through Apply. Adding
            // .5 and casting to int rounds half up, e.g. 0.5 × 255 = 127.5 shows as 128.
            void Slider(string letter, string key, Func<double> get, Action<double> set, string color)
            {
                var row = new DockPanel { Margin = new(3, 4, 3, 4) };
                var val = new TextBox { Text = ((int)(get() / max * 255 + .5)).ToString(CultureInfo.InvariantCulture), Width = 62 };
                DockPanel.SetDock(val, Dock.Right); row.Children.Add(val); row.Children.Add(Label(letter, 13, true, color));
                var slider = new Slider { Minimum = 0, Maximum = 255, Value = (int)(get() / max * 255 + .5), Margin = new(8, 0, 8, 0) };
                row.Children.Add(slider); card.Children.Add(row);
                void Apply(double n)
                {
                    // n / 255 × max undoes the display scaling, e.g. 128 on a 0–1 group stores
                    // about 0.502. Only the box text is rewritten here, not the slider position.
                    n = Math.Clamp(n, 0, 255); set(n / 255 * max); val.Text = ((int)(n + .5)).ToString(CultureInfo.InvariantCulture);
                    Paint();
                }
                slider.ValueChanged += (_, _) => Apply(slider.Value);
                // Unparseable text is ignored and stays in the box; a parsed value is clamped by
                // Apply.
                val.LostFocus += (_, _) => { if (double.TryParse(val.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var n)) Apply(n); };
            }
            // Each setter updates both the captured channel that Paint reads and the JSON value in
            // state.
            Slider("R", rk, () => r, n => { r = n; state[rk] = n; }, "#FF7777");
            Slider("G", gk, () => g, n => { g = n; state[gk] = n; }, "#77D98A");
            Slider("B", bk, () => b, n => { b = n; state[bk] = n; }, "#6EBBFF");
            Paint();
            chips.Children.Add(Card(card, 12, "#111A16"));
        }
        // An empty chip panel is replaced by a note, so host always gets something for the colour
        // section.
        if (chips.Children.Count == 0) host.Children.Add(Label("Skin hiện không có nhóm RGB để hiển thị ô màu.", 12, false, "#97A99F"));
        else host.Children.Add(chips);

        var fields = new StackPanel();
        foreach (var pair in state)
        {
            // Every key with an RGB suffix is skipped here, whether or not it formed a complete
            // group.
            if (pair.Key.EndsWith("_r", StringComparison.OrdinalIgnoreCase) || pair.Key.EndsWith("_g", StringComparison.OrdinalIgnoreCase) || pair.Key.EndsWith("_b", StringComparison.OrdinalIgnoreCase)) continue;
            // Only finite JSON numbers get a box. Strings, booleans, nulls, objects and arrays are
            // left to SkinFields.
            if (pair.Value is not JsonValue v || v.GetValueKind() != JsonValueKind.Number || !(v.TryGetValue<double>(out var n) && double.IsFinite(n))) continue;
            var row = new DockPanel { Margin = new(3, 4, 3, 4) };
            var box = new TextBox { Text = n.ToString(CultureInfo.InvariantCulture), Width = 90 };
            DockPanel.SetDock(box, Dock.Right);
            row.Children.Add(box); row.Children.Add(Label(SkinName(pair.Key), 12, false, "#E4EBE2"));
            // Invalid or non-finite input is ignored: state keeps its old value while the box
            // keeps the typed text.
            box.LostFocus += (_, _) => { if (double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && double.IsFinite(x)) state[pair.Key] = x; };
            fields.Children.Add(row);
        }
        // The heading and card are added only when at least one number box exists.
        if (fields.Children.Count > 0) { host.Children.Add(Label("KIỂU / THUỘC TÍNH", 16, true, "#E4EBE2")); host.Children.Add(Card(fields, 12, "#111A16")); }
    }
    /// <summary>
    /// Only keys already in target are updated. A leaf is replaced only when its JSON kind matches
    /// (true and false count as one kind), so a number never turns into a string. Keys that exist
    /// only in source are ignored.
    /// </summary>
    static void MergeSkin(JsonObject target, JsonObject source)
    {
        // ToArray snapshots the pairs because target is written inside the loop, and writing to a
        // collection while enumerating it would throw.
        foreach (var pair in target.ToArray())
        {
            if (!source.TryGetPropertyValue(pair.Key, out var node)) continue;
            // Objects on both sides recurse. An object meeting a value, or a value meeting an
            // object, is left unchanged.
            if (pair.Value is JsonObject child && node is JsonObject sourceChild) { MergeSkin(child, sourceChild); continue; }
            // DeepClone is required because replacement still belongs to source, and a JsonNode
            // can have only one parent.
            if (pair.Value is JsonValue current && node is JsonValue replacement && (current.GetValueKind() == replacement.GetValueKind() || (current.GetValueKind() is JsonValueKind.True or JsonValueKind.False) && (replacement.GetValueKind() is JsonValueKind.True or JsonValueKind.False)))
                target[pair.Key] = replacement.DeepClone();
        }
    }
    /// <summary>
    /// Nested objects are flattened into labels joined with " / ". Edits write straight into the
    /// owning JsonObject, so the root object always holds the current values. With numbers false the
    /// top-level numbers get no box (nested objects are drawn with the default, true), for a caller
    /// whose colour editor already edits them.
    /// </summary>
    static void SkinFields(Panel panel, JsonObject obj, string prefix, bool numbers = true)
    {
        // Nested labels accumulate through prefix, e.g. key size inside object body is labelled
        // "body / size".
        foreach (var pair in obj.ToArray())
        {
            string key = pair.Key, label = prefix + key;
            if (pair.Value is JsonObject child) { SkinFields(panel, child, label + " / "); continue; }
            // Null properties are not JsonValue and arrays are skipped, so neither gets a control.
            if (pair.Value is not JsonValue v) continue;
            // Strings match no case and get no control; neither do numbers when numbers is false.
            switch (v.GetValueKind())
            {
                case JsonValueKind.Number when numbers:
                    {
                        var row = new StackPanel { Orientation = Orientation.Horizontal };
                        row.Children.Add(Label(label, 13, false, "#E4EBE2"));
                        var box = new TextBox { Text = v.ToJsonString(), Width = 100 };
                        // Non-numeric or non-finite text is replaced by the stored value, so the
                        // box never shows a number that obj does not hold.
                        box.LostFocus += (_, _) => { if (double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && double.IsFinite(n)) obj[key] = n; else box.Text = obj[key]?.ToJsonString() ?? ""; };
                        row.Children.Add(box); panel.Children.Add(row); break;
                    }
                case JsonValueKind.True or JsonValueKind.False:
                    {
                        var check = new CheckBox { Content = label, IsChecked = v.GetValue<bool>() };
                        // Click fires only on user clicks, not on programmatic IsChecked changes.
                        // The value is stored as a JSON boolean, keeping the leaf's kind.
                        check.Click += (_, _) => obj[key] = check.IsChecked == true; panel.Children.Add(check); break;
                    }
            }
        }
    }

    /// <summary>
    /// Builds the editor whose buttons send the edited skin to the server, with an in-memory reset
    /// to the last loaded values.
    /// </summary>
    private UIElement Skin203()
    {
        var root = Panel("Edit Skin", "Chỉnh màu theo vùng trên dinosaur hiện tại.");
        // busySkin lets only one Preview, Apply or Revert run at a time. A click on a button that
        // reads "Cancel" is checked before busySkin, so it cancels the run in flight.
        var shell = new StackPanel(); var notice = Label("Đang tải skin…", 12, false, "#E4EBE2"); JsonObject? state = null, original = null; string species = ""; bool busySkin = false; JsonElement cap = default;
        var actions = new WrapPanel(); root.Children.Add(actions);
        root.Children.Add(notice); root.Children.Add(shell);
        var reload = new Button { Content = "↻ Load Current" }; var reset = new Button { Content = "Reset chỉnh sửa", IsEnabled = false };
        var preview = new Button { Content = "Preview", IsEnabled = false }; var revert = new Button { Content = "Revert", IsEnabled = false }; var apply = new Button { Content = "Apply", IsEnabled = false };
        foreach (var b in new[] { reload, reset, preview, revert, apply }) actions.Children.Add(b);
        async Task Load()
        {
            // state is cleared and reset disabled before the fetch, so after a failed load reset
            // stays off. The editors from an earlier load remain in shell until a load succeeds.
            notice.Text = "Đang tải skin hiện tại…"; state = null; reset.IsEnabled = false;
            var current = await api.CurrentSkin();
            if (current is not JsonObject o || o.Count == 0) throw new("Empty skin");
            // state, re-parsed from text, is the copy the editors mutate, and original is a deep
            // clone kept for reset. The casts hold because an object's JSON text always parses
            // back to an object.
            state = (JsonObject)JsonNode.Parse(o.ToJsonString())!; original = (JsonObject)o.DeepClone();
            species = (string?)o["species"] ?? "Unknown"; shell.Children.Clear();
            var title = new DockPanel();
            title.Children.Add(Label("YOUR DINO", 12, true, "#8BCF39"));
            title.Children.Add(Label(species.ToUpperInvariant(), 17, true, "#DDF1C9"));
            shell.Children.Add(title);
            shell.Children.Add(Label("Load Current chỉ lấy config hiện tại. Preview/Apply/Revert tạm thời khóa đến lúc không bị server làm treo hoặc trả object rỗng.", 10, false, "#B2BDB3"));
            // reset is enabled only once rendering has finished.
            RenderSkinColors(shell, state); reset.IsEnabled = true;
            notice.Text = "Native Skin đang bật cho " + species + ".";
        }
        // A click while the button reads Cancel calls CancelLongRequests instead of starting a
        // second load. Every load first disables the action buttons, and finally restores the
        // caption on every path.
        reload.Click += async (_, _) => { try { if ((string)reload.Content == "Cancel") { api.CancelLongRequests(); reload.Content = "↻ Load Current"; notice.Text = "Huỷ lệnh."; return; } reload.Content = "Cancel"; preview.IsEnabled = false; apply.IsEnabled = false; revert.IsEnabled = false; await Load(); } catch (Exception ex) { notice.Text = ex is HttpRequestException h && h.StatusCode == System.Net.HttpStatusCode.NotFound ? "Backend chưa bật Native Skin." : "Lỗi: " + ex.Message; } finally { reload.Content = "↻ Load Current"; } };
        // state is serialised at click time, so the request carries the edits made so far. On
        // error, the notice also shows the address built from api.Base.
        preview.Click += async (_, _) => { try { if ((string)preview.Content == "Cancel") { api.CancelLongRequests(); preview.Content = "Preview"; busySkin = false; return; } if (busySkin) return; busySkin = true; preview.Content = "Cancel"; var r = await api.PreviewSkin(JsonSerializer.Serialize(state)); notice.Text = r.ToString(); preview.Content = "Preview"; busySkin = false; } catch (Exception ex) { notice.Text = (ex is HttpRequestException h && h.StatusCode == System.Net.HttpStatusCode.NotFound ? "Backend chưa hỗ trợ Preview." : "Preview lỗi: " + ex.Message) + "\nModel: " + (api.Base + "/api/v1/skin/preview"); preview.Content = "Preview"; } busySkin = false; };
        // cap is copied before the await, so the check uses its value at click time. While cap
        // holds its default, ValueKind is Undefined, so the notice shows api.LastSkinCommit when
        // that is non-null and the ApplySkin result otherwise.
        apply.Click += async (_, _) => { try { if ((string)apply.Content == "Cancel") { api.CancelLongRequests(); apply.Content = "Apply"; busySkin = false; return; } if (busySkin) return; busySkin = true; apply.Content = "Cancel"; var thisCap = cap; var r = await api.ApplySkin(JsonSerializer.Serialize(state)); if (thisCap.ValueKind != JsonValueKind.Object || (thisCap.TryGetProperty("readOnly", out var ro) && ro.GetBoolean())) { r = api.LastSkinCommit ?? r; } notice.Text = r.ToString(); apply.Content = "Apply"; busySkin = false; } catch (Exception ex) { notice.Text = (ex is HttpRequestException h && h.StatusCode == System.Net.HttpStatusCode.NotFound ? "Backend chưa hỗ trợ Apply." : "Apply lỗi: " + ex.Message) + "\nModel: " + (api.Base + "/api/v1/skin/apply"); apply.Content = "Apply"; } busySkin = false; };
        // Revert sends no body and leaves state and the editors untouched; only the server reply
        // is shown in notice.
        revert.Click += async (_, _) => { try { if ((string)revert.Content == "Cancel") { api.CancelLongRequests(); revert.Content = "Revert"; busySkin = false; return; } if (busySkin) return; busySkin = true; revert.Content = "Cancel"; var r = await api.RevertSkin(); notice.Text = r.ToString(); revert.Content = "Revert"; busySkin = false; } catch (Exception ex) { notice.Text = (ex is HttpRequestException h && h.StatusCode == System.Net.HttpStatusCode.NotFound ? "Backend chưa hỗ trợ Revert." : "Revert lỗi: " + ex.Message) + "\nModel: " + (api.Base + "/api/v1/skin/revert"); revert.Content = "Revert"; } busySkin = false; };
        // The reset re-parses original, so later edits do not change the snapshot. RenderSkinColors
        // only appends, so the editors after the title and its note are removed first.
        reset.Click += (_, _) => { if (original != null) { state = (JsonObject)JsonNode.Parse(original.ToJsonString())!; shell.Children.RemoveRange(2, shell.Children.Count - 2); RenderSkinColors(shell, state); notice.Text="Đã khôi phục lần lấy tải cuối."; } };
        // The first load goes through Load Current's handler, which shows a failure in notice.
        if (api.Authenticated) reload.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        else notice.Text = "Đăng nhập Steam để xem Edit Skin.";
        return Scroll(root);
    }
}
