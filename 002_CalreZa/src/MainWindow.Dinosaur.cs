/*
 * Builds WPF views for a player's dinosaur from JSON data. RenderSkinEditor207 edits a JsonObject
 * in place: each numeric key ending in _r that has matching _g and _b keys becomes a color card
 * with sliders, a hex box and preset buttons, and every other key gets a field editor. Dinosaur203
 * shows a loading placeholder in the shared dino203Panel and starts RefreshDinosaur203 without
 * awaiting it. RefreshDinosaur203 then replaces the panel's contents with cards built by the *203
 * helpers from the api.Dashboard response. Garage203 wires buttons that call api routes, then
 * reload the garage rows through LoadGarage.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using WpfClipboard = System.Windows.Clipboard;
using System.Net.WebSockets;
using System.Collections.Generic;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Windows;

namespace CalreZa;

public partial class MainWindow
{
    public static void RenderSkinEditor207(Panel host, JsonObject state)
    {
        host.Children.Add(Label("COLORS", 16, true));
        var colors = new WrapPanel();
        var used = new HashSet<string>();
        // Iterates a snapshot of the entries. The suffix test ignores case, so a key like "Hull_R"
        // also starts a triple.
        foreach (var pair in state.ToArray().Where(p => p.Key.EndsWith("_r", StringComparison.OrdinalIgnoreCase)))
        {
            // Strips the two-character suffix, so "Body_r" gives root "Body" and partner keys
            // "Body_g" and "Body_b".
            var root = pair.Key[..^2];
            var gName = root + "_g";
            var bName = root + "_b";
            // A triple is used only if all three keys read as numbers. Otherwise the _r key is
            // never added to used and falls through to the parameter section below.
            if (!NodeNum(state, pair.Key, out var r) ||
                !NodeNum(state, gName, out var g) ||
                !NodeNum(state, bName, out var b))
                continue;
            used.UnionWith([pair.Key, gName, bName]);
            // All three channels between 0 and 1 means the triple is treated as normalized floats,
            // with a slider maximum of 1; anything else means a 0–255 scale. For example (0.5,
            // 0.2, 1) gives 1 and (128, 0, 0) gives 255. Note that (1, 1, 1) is treated as
            // normalized white.
            var scale = new[] { r, g, b }.All(v => v >= 0 && v <= 1) ? 1.0 : 255.0;
            var card = new StackPanel { Width = 220 };
            card.Children.Add(Label(SkinName(root).Replace("Detail1", "Detail").Replace("Maledisplay", "Display"), 13, true));
            var swatch = new Border
            {
                Height = 38,
                CornerRadius = new CornerRadius(5),
                Margin = new Thickness(3)
            };
            var hex = new TextBox { MaxLength = 7, ToolTip = "#RRGGBB" };
            card.Children.Add(swatch);
            card.Children.Add(hex);
            var sliders = new List<Slider>();
            // Set while Refresh writes hex.Text, so the TextChanged handler does not parse text
            // that Refresh itself produced.
            var syncing = false;
            foreach (var key in new[] { pair.Key, gName, bName })
            {
                var row = new DockPanel();
                row.Children.Add(Label(key[^1..].ToUpperInvariant(), 11, true));
                var slider = new Slider
                {
                    Minimum = 0,
                    Maximum = scale,
                    Value = state[key]!.GetValue<double>(),
                    Width = 175
                };
                slider.ValueChanged += (_, __) =>
                {
                    // Rounds to 4 decimals on the normalized scale and to whole numbers on the 255
                    // scale, then re-syncs the swatch and hex box from state.
                    state[key] = Math.Round(slider.Value, scale == 1 ? 4 : 0);
                    Refresh();
                };
                row.Children.Add(slider);
                sliders.Add(slider);
                card.Children.Add(row);
            }
            // Reads the channels back from state and converts them to bytes. A normalized 0.5
            // becomes 127.5, which Math.Round's default to-even rounding turns into 128, written
            // as "80".
            void Refresh()
            {
                NodeNum(state, pair.Key, out var rv);
                NodeNum(state, gName, out var gv);
                NodeNum(state, bName, out var bv);
                var pr = (int)Math.Round(rv * (scale == 1 ? 255 : 1));
                var pg = (int)Math.Round(gv * (scale == 1 ? 255 : 1));
                var pb = (int)Math.Round(bv * (scale == 1 ? 255 : 1));
                swatch.Background = B($"#{pr:X2}{pg:X2}{pb:X2}");
                syncing = true;
                hex.Text = $"#{pr:X2}{pg:X2}{pb:X2}";
                syncing = false;
            }
            // Edits are applied only once the text, with '#' and spaces removed, is exactly six
            // hex digits. Partial typing leaves state unchanged.
            hex.TextChanged += (_, __) =>
            {
                if (syncing)
                    return;
                var text = hex.Text.Trim().TrimStart('#');
                if (text.Length != 6 || !int.TryParse(text, NumberStyles.HexNumber, null, out var rgb))
                    return;
                var factor = scale == 1 ? 255.0 : 1.0;
                // Splits the packed value. For "#FF8000", rgb is 0xFF8000, giving 255, 128 and 0.
                // On the normalized scale these are divided by 255 and become 1, 0.502 and 0.
                state[pair.Key] = Math.Round((rgb >> 16) / factor, 4);
                state[gName] = Math.Round(((rgb >> 8) & 255) / factor, 4);
                state[bName] = Math.Round((rgb & 255) / factor, 4);
                var keys = new[] { pair.Key, gName, bName };
                // Setting each slider fires its ValueChanged handler, which writes the value back
                // with the slider's own rounding. The syncing flag keeps the nested Refresh calls
                // from re-parsing the hex box.
                for (var i = 0; i < sliders.Count; i++)
                    sliders[i].Value = state[keys[i]]!.GetValue<double>();
                Refresh();
            };
            // Leaving the hex box restores its text from state, so incomplete input is discarded.
            hex.LostFocus += (_, __) => Refresh();
            var preset = new WrapPanel();
            // Preset buttons only set the hex text, so their colors are applied through the
            // TextChanged handler and its scale conversion.
            foreach (var value in new[] { "#F2E8CF", "#A7C957", "#386641", "#6A4C3A", "#111111", "#FFFFFF", "#D1495B", "#4A90D9" })
            {
                var button = Button("", () => hex.Text = value);
                button.Width = 22;
                button.Height = 22;
                button.Padding = new Thickness(0);
                button.Margin = new Thickness(2);
                button.Background = B(value);
                button.ToolTip = value;
                preset.Children.Add(button);
            }
            card.Children.Add(preset);
            // Fills the swatch and hex box from the initial state before the card is shown.
            Refresh();
            colors.Children.Add(Card(card, 10, "#111A16"));
        }
        host.Children.Add(colors);
        var parameters = new StackPanel();
        // Second pass: every key not consumed by a color triple gets its own editor.
        foreach (var pair in state.ToArray())
        {
            if (used.Contains(pair.Key))
                continue;
            // Each row edits a deep-cloned single-key object. The value is copied back into state
            // only when focus leaves one of the row's elements, because LostFocus bubbles up to
            // the handlers attached below.
            var single = new JsonObject { [pair.Key] = pair.Value?.DeepClone() };
            var row = new StackPanel();
            SkinFields(row, single, "");
            parameters.Children.Add(row);
            foreach (var field in row.Children.OfType<FrameworkElement>())
                field.LostFocus += (_, __) => state[pair.Key] = single[pair.Key]?.DeepClone();
        }
        // The section header is added only when at least one leftover key exists.
        if (parameters.Children.Count > 0)
        {
            host.Children.Add(Label("THÔNG SỐ", 15, true));
            host.Children.Add(parameters);
        }
    }

    /// <summary>
    /// Wraps child in a dark rounded border. The padding defaults to 16 and is set per call.
    /// </summary>
    private Border Card203(UIElement child, double pad = 16)
    {
        var card = new Border
        {
            Background = B("#101914"),
            BorderBrush = B("#26382F"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(pad),
            Margin = new Thickness(4, 6, 4, 6)
        };
        card.Child = child;
        return card;
    }

    /// <summary>
    /// A title label, plus a muted subtitle only when sub is not blank.
    /// </summary>
    private StackPanel CardStack203(string title, string? sub = null)
    {
        var panel = new StackPanel();
        panel.Children.Add(Label(title, 17, true, "#EEF2ED"));
        if (!string.IsNullOrWhiteSpace(sub))
            panel.Children.Add(Label(sub, 11, false, "#87978E"));

        return panel;
    }

    /// <summary>
    /// Null whenever JsonExtensions.TryNumber reports no number for key, which lets callers use ??
    /// defaults.
    /// </summary>
    private static double? JNum203(JsonElement x, string key) =>
        JsonExtensions.TryNumber(x, key, out var value) ? value : null;

    /// <summary>
    /// Maps a reading to a 0–100 bar value; a null value gives 0. With growth set, max is ignored.
    /// Growth, or no positive max, treats magnitudes up to 1.5 as fractions: 0.75 gives 75 and 80
    /// stays 80. Otherwise the value is a share of max, so health 300 of 500 gives 60. Results are
    /// clamped, so negatives give 0.
    /// </summary>
    private static double Percent203(double? v, double? max = null, bool growth = false)
    {
        if (v is null)
            return 0;

        if (growth)
            return Math.Clamp(Math.Abs(v.Value) <= 1.5 ? v.Value * 100 : v.Value, 0, 100);

        if (max is > 0)
            return Math.Clamp(v.Value / max.Value * 100, 0, 100);

        return Math.Clamp(Math.Abs(v.Value) <= 1.5 ? v.Value * 100 : v.Value, 0, 100);
    }

    /// <summary>
    /// The right-docked percentage is added before the name so that the name, as the last child,
    /// fills the remaining width.
    /// </summary>
    private void Stat203(Panel p, string name, double? value, double? max, string color, bool growth = false)
    {
        var pct = Percent203(value, max, growth);
        var row = new DockPanel();
        var val = Label($"{pct:0}%", 11, true, color);
        DockPanel.SetDock(val, Dock.Right);
        row.Children.Add(val);
        row.Children.Add(Label(name, 12, true));
        p.Children.Add(row);
        p.Children.Add(new ProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Value = pct,
            Height = 7,
            Foreground = B(color),
            Background = B("#202B25"),
            BorderThickness = new Thickness(0),
            Margin = new Thickness(3, 0, 3, 8)
        });
    }

    /// <summary>
    /// Checks "liveMutations" before "mutations". The first of these that is an array or an object
    /// decides the result; a key of any other kind is skipped. Array items contribute string values
    /// or an object's "name", and object properties contribute string values or the names of true
    /// flags. Blanks and "None" are dropped, duplicates are removed ignoring case, and at most 16
    /// names are kept. An empty collection yields an empty string; "None" is returned only when
    /// neither key is usable.
    /// </summary>
    private string Mutations203(JsonElement p)
    {
        foreach (var key in new[] { "liveMutations", "mutations" })
        {
            if (!p.TryGetProperty(key, out var e))
                continue;

            if (e.ValueKind == JsonValueKind.Array)
            {
                return string.Join(", ", e.EnumerateArray()
                    .Select(x => x.ValueKind == JsonValueKind.String
                        ? x.GetString()
                        : x.ValueKind == JsonValueKind.Object
                            ? JsonExtensions.Text(x, "name")
                            : null)
                    .Where(x => !string.IsNullOrWhiteSpace(x) &&
                                !string.Equals(x, "None", StringComparison.OrdinalIgnoreCase))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(16));
            }

            if (e.ValueKind == JsonValueKind.Object)
            {
                var names = new List<string>();
                foreach (var item in e.EnumerateObject())
                {
                    if (item.Value.ValueKind == JsonValueKind.String)
                    {
                        var value = item.Value.GetString();

                        if (!string.IsNullOrWhiteSpace(value) &&
                            !string.Equals(value, "None", StringComparison.OrdinalIgnoreCase))
                            names.Add(value);

                        continue;
                    }

                    if (item.Value.ValueKind == JsonValueKind.True)
                        names.Add(item.Name);
                }

                return string.Join(", ", names
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(16));
            }
        }

        return "None";
    }

    /// <summary>
    /// Reads at most the first ten entries as true, false or null for any other kind. A missing or
    /// non-array property gives an empty array.
    /// </summary>
    private bool?[] PrimeArray203(JsonElement p)
    {
        if (p.TryGetProperty("primeConditions", out var arr) &&
            arr.ValueKind == JsonValueKind.Array)
        {
            return arr.EnumerateArray()
                .Take(10)
                .Select(x => x.ValueKind == JsonValueKind.True
                    ? (bool?)true
                    : x.ValueKind == JsonValueKind.False
                        ? false
                        : null)
                .ToArray();
        }

        return [];
    }

    private Border Prime203Card(JsonElement p)
    {
        var arr = PrimeArray203(p);
        var done = arr.Count(x => x == true);
        // At most ten entries are read, so complete means all ten are true. Prime also needs the
        // game's isPrimeElder flag, which gives the three subtitle states below.
        var complete = done >= 10;
        var prime = JsonExtensions.Yes(p, "isPrimeElder") && complete;

        var panel = CardStack203(
            "Prime progress",
            prime
                ? "Prime Elder da hoan thanh."
                : complete
                    ? "Da du 10 dieu kien; dang cho game xac nhan Prime Elder."
                    : "Hoan thanh 10 dieu kien Prime trong vong doi hien tai.");

        panel.Children.Add(Label(
            prime ? "PRIME" : $"{done}/10",
            18,
            true,
            "#F0D78C"));
        panel.Children.Add(new ProgressBar
        {
            Minimum = 0,
            Maximum = 10,
            Value = prime ? 10 : done,
            Height = 8,
            Foreground = B("#C5D86D"),
            Background = B("#202B25"),
            BorderThickness = new Thickness(0),
            Margin = new Thickness(3, 4, 3, 8)
        });

        // The counters default to 0, and the targets default to 2 and 4 when they are absent.
        var g5 = JNum203(p, "primeCondition5Counter") ?? 0;
        var t5 = JNum203(p, "primeCondition5Target") ?? 2;
        var g6 = JNum203(p, "primeCondition6Counter") ?? 0;
        var t6 = JNum203(p, "primeCondition6Target") ?? 4;
        panel.Children.Add(Label(
            $"Di cư {g5:0}/{t5:0}  •  Tuần tra {g6:0}/{t6:0}",
            11,
            true,
            "#C6ED81"));

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        for (var r = 0; r < 5; r++)
            grid.RowDefinitions.Add(new RowDefinition());

        // Lays out the ten conditions as five rows by two columns. For example i = 6, condition 7,
        // lands in column 1, row 1. Indexes past the array length show "?".
        for (var i = 0; i < 10; i++)
        {
            var met = i < arr.Length ? arr[i] : null;
            var t = Label(
                $"{(met == true ? "OK" : met == false ? "-" : "?")} {i + 1}  {Prime203[i]}",
                11,
                false,
                met == true ? "#BFE49F" : "#AEBAB3");

            Grid.SetColumn(t, i / 5);
            Grid.SetRow(t, i % 5);
            grid.Children.Add(t);
        }

        panel.Children.Add(grid);

        return Card203(panel);
    }

    private System.Windows.UIElement Dinosaur203()
    {
        // The same dino203Panel instance is reused on every call, so it is passed to Detach and
        // cleared before the placeholder is added.
        Detach(dino203Panel);
        dino203Panel.Margin = new Thickness(20);
        dino203Panel.Children.Clear();
        dino203Panel.Children.Add(Label("YOUR DINO", 10, true, "#8BCF39"));
        dino203Panel.Children.Add(Label("Your Dino", 24, true));
        dino203Panel.Children.Add(Label("Đang tải dinosaur hiện tại…", 13, false, "#87978E"));
        // The refresh is started but not awaited. The view returns at once and the placeholder
        // stays until the dashboard request finishes.
        if (api.Authenticated) RefreshDinosaur203(); else {
            dino203Panel.Children.Clear();
            dino203Panel.Children.Add(Label("Your Dino", 24, true));
            dino203Panel.Children.Add(Label("Đăng nhập Steam để xem dinosaur hiện tại.", 14, false, "#87978E"));
        }
        return Scroll(dino203Panel);
    }

    private async Task RefreshDinosaur203()
    {
        // Does nothing unless the Dinosaur page is current or the panel is already visible.
        if (current != "Dinosaur" && !dino203Panel.IsVisible) return;
        try
        {
            // The panel is cleared only after the response arrives, so the placeholder stays up
            // during the request. Any exception, including one from the request, ends in the catch
            // block's error message.
            var d = await api.Dashboard(CancellationToken.None);
            dino203Panel.Children.Clear();
            dino203Panel.Children.Add(Label("CURRENT DINO", 10, true, "#8BCF39"));
            dino203Panel.Children.Add(Label("Your Dino", 24, true));
            // A missing or non-object "player" shows a no-dino message after the header.
            if (!d.TryGetProperty("player", out var p) || p.ValueKind != JsonValueKind.Object)
            {
                dino203Panel.Children.Add(Label("Chưa có dinosaur đang online.", 14, false, "#87978E"));
                return;
            }

            var species = JsonExtensions.Text(p, "species");
            var name = JsonExtensions.Text(p, "name");
            var row1 = new Grid { Margin = new Thickness(0, 10, 0, 8) };
            // The identity column is made slightly wider than the stats column (1.05 : 1).
            row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.05, GridUnitType.Star) });
            row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var identity = CardStack203(species.Length > 0 ? species : "Dinosaur", name);
            row1.Children.Add(Card203(identity));

            var stats = CardStack203("Dino stats");
            Stat203(stats, "Growth", JNum203(p, "growth"), 1, "#8BCF39", true);
            Stat203(stats, "Health", JNum203(p, "health"), JNum203(p, "maxHealth"), "#FF5964");
            Stat203(stats, "Hunger", JNum203(p, "hunger"), JNum203(p, "maxHunger"), "#FFAE18");
            Stat203(stats, "Thirst", JNum203(p, "thirst"), JNum203(p, "maxThirst"), "#13B9FF");
            // The Stamina bar appears only when the key exists. A non-numeric value shows as 0%.
            if (p.TryGetProperty("stamina", out _))
                Stat203(stats, "Stamina", JNum203(p, "stamina"), JNum203(p, "maxStamina"), "#A985FF");
            var statsCard = Card203(stats);
            Grid.SetColumn(statsCard, 1);
            row1.Children.Add(statsCard);
            dino203Panel.Children.Add(row1);

            var row2 = new Grid();
            row2.ColumnDefinitions.Add(new ColumnDefinition());
            row2.ColumnDefinitions.Add(new ColumnDefinition());
            var nutrients = CardStack203("Nutrients");
            foreach (var pair in new[] { ("Carbs", new[] { "nutrientCarb", "carbs" }),
                ("Protein", new[] { "nutrientProtein", "protein" }),
                ("Lipids", new[] { "nutrientLipid", "lipid" }) })
            {
                double? v = null;
                // The first key that parses wins, so "nutrientCarb" takes priority over "carbs". A
                // value is rounded and printed with the invariant culture, and a missing value
                // shows a dash.
                foreach (var key in pair.Item2)
                    if (JsonExtensions.TryNumber(p, key, out var parsed))
                    {
                        v = parsed;
                        break;
                    }
                nutrients.Children.Add(Label(
                    pair.Item1 + "   " + (v is null ? "—" : Math.Round(v.Value).ToString(CultureInfo.InvariantCulture)),
                    13,
                    false,
                    "#E4EBE2"));
            }
            row2.Children.Add(Card203(nutrients));

            var mutations = CardStack203("Mutations");
            mutations.Children.Add(Label(Mutations203(p), 13, false, "#C9D5CF"));
            var mutationsCard = Card203(mutations);
            Grid.SetColumn(mutationsCard, 1);
            row2.Children.Add(mutationsCard);

            dino203Panel.Children.Add(row2);
            dino203Panel.Children.Add(Prime203Card(p));
        }
        catch (Exception x)
        {
            dino203Panel.Children.Clear();
            dino203Panel.Children.Add(Label("Your Dino", 24, true));
            dino203Panel.Children.Add(Label("Không tải được Your Dino · " + x.Message, 13, false, "#E8A29C"));
        }
    }

    /// <summary>
    /// Both destructive actions ask Confirm first, post an empty object through api.SendRoute, show
    /// the response's "message" in status and then reload the rows.
    /// </summary>
    private System.Windows.UIElement Garage203()
    {
        var panel = Panel("Garage", "Lưu trữ và quản lý dinosaur của bạn.");
        var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 8) };
        var rows = new StackPanel();
        actions.Children.Add(AsyncButton("Cất Dino vào Garage", async () =>
        {
            if (!Confirm("Cất dinosaur hiện tại vào Garage? Dinosaur đang chơi sẽ kết thúc sau khi lưu."))
                return;
            var response = await api.SendRoute("garageStore", "/api/user/garage/store", new { });
            status.Text = JsonExtensions.Text(response, "message");
            await LoadGarage(rows);
        }));
        var slay = AsyncButton("Slay Dino hiện tại", async () =>
        {
            if (!Confirm("Slay sẽ xóa vĩnh viễn Dino hiện tại và không lưu vào Garage. Tiếp tục?"))
                return;
            var response = await api.SendRoute("dinoKill", "/app/api/user/dino/kill", new { });
            status.Text = JsonExtensions.Text(response, "message");
            await LoadGarage(rows);
        });
        slay.Background = B("#351B1B");
        slay.Foreground = B("#F48781");
        actions.Children.Add(slay);
        actions.Children.Add(AsyncButton("↻ Làm mới", async () => await LoadGarage(rows)));
        panel.Children.Add(actions);
        panel.Children.Add(rows);
        // LoadGarage is started without awaiting, as in Dinosaur203. Without authentication only a
        // sign-in hint is shown, and the buttons stay in place.
        if (api.Authenticated) LoadGarage(rows); else rows.Children.Add(Label("Đăng nhập Steam để xem Garage.", 14, false, "#87978E"));
        return Scroll(panel);
    }
}
