/*
 * Fetches the user's skin access record and shows a summary card. Its skinState object becomes an
 * editable JsonObject that the colour sliders and the raw-field text boxes both write into.
 * RenderSkin owns the request, the summary and the action row. RenderBodyColors receives the same
 * JsonObject and changes it in place, so a preset saved from the action row includes every edit
 * made so far. The preview, apply and revert buttons are created disabled and have no handlers.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace CalreZa;

public partial class MainWindow
{
    private async Task RenderSkin(StackPanel host)
    {
        // Each call redraws the host from scratch, so repeated calls do not stack copies.
        host.Children.Clear();
        // Any exception from the request or the rendering becomes a red label appended after
        // whatever was already drawn.
        try
        {
            var access = await api.Get("/app/api/user/skin/access");
            var species = access.Text("species");
            // An empty species text falls back to a fixed caption, so the header never shows a
            // blank title.
            if (species.Length == 0) species = "Dinosaur";
            var grid = new Grid { Margin = new Thickness(0, 8, 0, 8) };
            // Column 0 is a fixed 360-wide gap that stays empty; the summary card goes in the star
            // column 1.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var left = new StackPanel { Margin = new Thickness(16, 0, 0, 0) };
            left.Children.Add(Label(species, 23, true, "#C6ED81"));
            left.Children.Add(Label("Membership · " + access.Text("membershipName"), 12, color: "#97A99F"));
            left.Children.Add(Label(access.Yes("allowed") ? "Edit Skin · Có quyền" : "Edit Skin · Chưa có quyền", 13, true, access.Yes("allowed") ? "#C6ED81" : "#E8A29C"));
            left.Children.Add(Label("Native Apply/Preview/Revert · NATIVE_NOT_VERIFIED", 11, color: "#E0B060"));
            var card = Card(left, 16, "#111A16");
            Grid.SetColumn(card, 1);
            grid.Children.Add(card);
            host.Children.Add(grid);

            // A missing or non-object skinState stops here, after the summary is drawn, so no
            // editor or save button appears.
            if (!access.TryGetProperty("skinState", out var s) || s.ValueKind != JsonValueKind.Object)
            {
                host.Children.Add(Label("GAME chưa trả skin state của dinosaur hiện tại.", 13, color: "#97A99F"));
                return;
            }
            // Parsing the raw text gives a mutable JsonObject separate from the read-only
            // JsonElement; the sliders, the text boxes and the save action all share this one
            // object.
            var state = JsonNode.Parse(s.GetRawText())!.AsObject();
            RenderBodyColors(host, state);
            var actions = new WrapPanel { Margin = new Thickness(2, 12, 2, 4) };
            var preview = new Button { Content = "Preview (tạm khóa)", IsEnabled = false };
            var apply = new Button { Content = "Apply (tạm khóa)", IsEnabled = false };
            var revert = new Button { Content = "Revert (tạm khóa)", IsEnabled = false };
            actions.Children.Add(preview); actions.Children.Add(revert); actions.Children.Add(apply);
            actions.Children.Add(Button("Lưu preset", () =>
            {
                var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Skin preset (*.json)|*.json", FileName = "THE-ISLE-FENDAFEN-Skin.json" };
                // ToJsonString runs at click time, so the file holds every slider and text-box
                // edit made before the click.
                if (dialog.ShowDialog() == true) File.WriteAllText(dialog.FileName, state.ToJsonString());
            }));
            host.Children.Add(actions);
        }
        catch (Exception ex) { host.Children.Add(Label("Không tải được Edit Skin · " + ex.Message, 13, color: "#E8A29C")); }
    }

    /// <summary>
    /// Draws a colour swatch and R, G, B sliders over 0..max, plus one text box for each other
    /// field of state, all writing straight back into state.
    /// </summary>
    private static void RenderBodyColors(StackPanel host, JsonObject state)
    {
        var swatch = new Border { Width = 220, Height = 220, Margin = new Thickness(0, 0, 0, 8) };
        var card = new StackPanel();
        host.Children.Add(swatch); host.Children.Add(card);
        // max is the top of every slider and the divisor in Channel; with 1, channel values are
        // fractions of full intensity.
        double max = 1;
        // A missing key or JSON null yields 0.3; GetValue<double> on a non-numeric value throws,
        // which RenderSkin's catch reports.
        var r = state["bodyColorR"]?.GetValue<double>() ?? 0.3;
        var g = state["bodyColorG"]?.GetValue<double>() ?? 0.3;
        var b = state["bodyColorB"]?.GetValue<double>() ?? 0.3;

        // Scales to 0..255 and clamps before conversion, which rounds to the nearest byte with
        // ties to even: 0.3 gives 76.5 and becomes 76, and 1 gives 255.
        byte Channel(double v) => Convert.ToByte(Math.Clamp(v / max * 255, 0, 255));

        void Update()
        {
            swatch.Background = new SolidColorBrush(Color.FromRgb(Channel(r), Channel(g), Channel(b)));
        }

        // set updates the captured r, g or b that Update reads, and state[key] keeps the JSON in
        // step, so the swatch and the saved preset agree.
        void Slider(string label, string key, Func<double> get, Action<double> set, string color)
        {
            var wrap = new DockPanel { Margin = new Thickness(2) };
            var value = Label("", 10, true, color);
            // The value label is added first and docked right, so the name label, as the
            // DockPanel's last child, fills the remaining width.
            DockPanel.SetDock(value, Dock.Right);
            wrap.Children.Add(value);
            wrap.Children.Add(Label(label, 10, true, color));
            card.Children.Add(wrap);
            var slider = new Slider { Minimum = 0, Maximum = max, Value = get(), Width = 280, HorizontalAlignment = HorizontalAlignment.Left };
            // With max 1 the value shows two decimals, so 0.3 appears as 0.30.
            value.Text = max == 1 ? slider.Value.ToString("0.00") : Math.Round(slider.Value).ToString();
            slider.ValueChanged += (_, _) => { set(slider.Value); state[key] = slider.Value; value.Text = max == 1 ? slider.Value.ToString("0.00") : Math.Round(slider.Value).ToString(); Update(); };
            card.Children.Add(slider);
        }

        Slider("MÀU THÂN R", "bodyColorR", () => r, v => r = v, "#F48781");
        Slider("MÀU THÂN G", "bodyColorG", () => g, v => g = v, "#C6ED81");
        Slider("MÀU THÂN B", "bodyColorB", () => b, v => b = v, "#94C6EA");
        host.Children.Add(Label("Các trường raw khác vẫn giữ nguyên JSON gốc của GAME.", 12, color: "#97A99F"));
        // The three colour keys are left out because the sliders already edit them.
        var details = new List<KeyValuePair<string, JsonNode?>>(state.Where(p => !new[] { "bodyColorR", "bodyColorG", "bodyColorB" }.Contains(p.Key)));
        var table = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        foreach (var pair in details)
        {
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Keys longer than 30 characters are cut to their first 30 for the narrow column; the
            // tooltip keeps the full name.
            var key = Label(pair.Key.Length > 30 ? pair.Key[..30] : pair.Key, 10, false, "#97A99F"); key.ToolTip = pair.Key;
            // Objects and arrays are shown as JSON but read-only, since the lost-focus handler can
            // only write numbers back.
            var box = new TextBox { Text = pair.Value?.ToJsonString() ?? "null", IsReadOnly = pair.Value is JsonObject or JsonArray };
            // Only text that parses as a finite number in invariant culture replaces the field:
            // 1.5 works, while 1,5 or NaN leaves state unchanged. Strings and booleans can be
            // typed into the box but are never written back this way.
            box.LostFocus += (_, _) => { if (double.TryParse(box.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var number) && double.IsFinite(number)) state[pair.Key] = number; };
            Grid.SetColumn(box, 1); row.Children.Add(key); row.Children.Add(box); table.Children.Add(row);
        }
        var scroll = new ScrollViewer { Content = table, Margin = new Thickness(0, 10, 0, 0), MaxHeight = 500, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        host.Children.Add(scroll);
        // Paints the swatch once with the starting values, since otherwise Update runs only when a
        // slider changes.
        Update();
    }
}
