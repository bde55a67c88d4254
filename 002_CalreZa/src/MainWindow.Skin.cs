/*
 * Builds the skin editor screen. It reads the skin access state from a route and shows a
 * two-column header with the species and the permission status. Each colour channel found in the
 * state's skin object becomes a card with a colour swatch and R/G/B sliders. The sliders write
 * straight into a mutable JSON copy, which Preview and Apply send back to the server. Revert
 * rebuilds the whole screen by calling the method again, and any exception replaces the screen
 * with an error label.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using SIPSorcery.Media;
using SIPSorcery.Net;
using WinMedia = System.Windows.Media;

namespace CalreZa;
public partial class MainWindow
{
    async Task ShowSkin()
    {
        try
        {
            var state = await api.GetRoute("skinAccess", "/app/api/user/skin/access");
            // Clearing happens after the awaited request, so the previous screen stays visible
            // until access data arrives.
            shell.Children.Clear();
            var species = state.Text("species");
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // An empty species string falls back to the "Dinosaur" heading.
            var facts = CardStack203(species.Length > 0 ? species : "Dinosaur");
            grid.Children.Add(Card203(facts));
            var panel = CardStack203("Skin Editor", state.Yes("allowed") ? "Đã có quyền Edit Skin" : "Chưa có quyền Edit Skin");
            panel.Children.Add(Label("Preview / Apply / Revert được điều khiển bởi capability từ web; APP không tự bật native chưa verify.", 12, false, "#E0B060"));
            var right = Card203(panel); Grid.SetColumn(right, 1); grid.Children.Add(right);
            shell.Children.Add(grid);
            JsonElement source = default;
            // The first candidate key whose value is a JSON object wins; a key holding a
            // non-object leaves source non-object and the search continues.
            foreach (var n in new[] { "skinState", "currentSkin", "current", "state", "skin" }) if (state.TryGetProperty(n, out source) && source.ValueKind == JsonValueKind.Object) break;
            if (source.ValueKind != JsonValueKind.Object) { shell.Children.Add(Label("GAME chưa trả dữ liệu skin.", 13, false, "#87978E")); }
            else
            {
                // Parsing into a JsonNode gives a mutable copy that the slider handlers edit and
                // the Preview and Apply payloads send.
                var root = JsonNode.Parse(source.GetRawText())!.AsObject();
                var channels = new[] { ("Body", "skin_body"), ("Markings", "skin_markings"), ("Flank", "skin_flank"), ("Underbelly", "skin_underbelly"), ("Detail", "skin_detail1"), ("Male Display", "skin_maledisplay"), ("Eyes", "skin_eyes"), ("Teeth", "skin_teeth"), ("Mouth", "skin_mouth"), ("Claws", "skin_claws") };
                // A missing or non-numeric key reads as 0 instead of throwing.
                double R(string k) { try { return root[k]!.GetValue<double>(); } catch { return 0; } }
                var workspace = new WrapPanel();
                foreach (var (title, p) in channels)
                {
                    string kr = p + "_r", kg = p + "_g", kb = p + "_b";
                    // A channel is skipped unless its _r, _g and _b keys all hold plain JSON
                    // values.
                    if (root[kr]is not JsonValue || root[kg]is not JsonValue || root[kb]is not JsonValue) continue;
                    // The scale is chosen once per channel: a largest component of 1.5 or less
                    // means 0–1 values, otherwise 0–255. For example, 0.8/0.4/0.2 is unit scale
                    // with a slider maximum of 1, while 200/90/40 uses a maximum of 255.
                    bool unit = Math.Max(R(kr), Math.Max(R(kg), R(kb))) <= 1.5;
                    var card = CardStack203(title);
                    var swatch = new Border { Width = 76, Height = 44, CornerRadius = new CornerRadius(6), BorderBrush = B("#41584D"), BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(3, 6, 3, 8) };
                    // On unit scale, 0.5 becomes 127.5, which Math.Round rounds to even, giving
                    // 128. Results are clamped to 0–255.
                    byte Q(double v) => (byte)Math.Clamp(Math.Round(unit ? v * 255.0 : v), 0, 255);
                    void UpdateSwatch() => swatch.Background = new SolidColorBrush(WinMedia.Color.FromRgb(Q(R(kr)), Q(R(kg)), Q(R(kb))));
                    UpdateSwatch();
                    card.Children.Add(swatch);
                    foreach (var (lab, key) in new[] { ("R", kr), ("G", kg), ("B", kb) })
                    {
                        var row = new DockPanel();
                        var val = Label(R(key).ToString("0.###", CultureInfo.InvariantCulture), 10, false, "#AEBAB3");
                        DockPanel.SetDock(val, Dock.Right); row.Children.Add(val);
                        row.Children.Add(Label(lab, 10, true, "#E4EBE2")); card.Children.Add(row);
                        var s = new Slider { Minimum = 0, Maximum = unit ? 1 : 255, Value = R(key), Width = 190, Tag = key };
                        // Each move overwrites the key in root with a double, then refreshes the
                        // value label and the swatch.
                        s.ValueChanged += (_, e) => { root[(string)s.Tag] = e.NewValue; val.Text = e.NewValue.ToString("0.###", CultureInfo.InvariantCulture); UpdateSwatch(); };
                        card.Children.Add(s);
                    }
                    workspace.Children.Add(Card203(card, 10));
                }
                shell.Children.Add(workspace);
                var bundle = await api.Bootstrap();
                // Native actions need both the web capability skin.available and the account's
                // allowed flag.
                bool native = bundle.TryGetProperty("capabilities", out var caps) && caps.TryGetProperty("skin", out var skin) && skin.Yes("available") && state.Yes("allowed");
                var actions = new WrapPanel();
                // The whole edited root object is sent; the server's message is shown, or a
                // default text if it returns none.
                var preview = AsyncButton("Preview", async () => { var r = await api.SendRoute("skinPreview", "/app/api/user/skin/preview", new ApiService.Payload<JsonObject>(root)); status.Text = r.Text("message").Length > 0 ? r.Text("message") : "Đã Preview Skin."; });
                // Apply asks for confirmation before sending.
                var apply = AsyncButton("Apply", async () => { if (!Confirm("Apply skin hiện tại vào Dino?")) return; var r = await api.SendRoute("skinApply", "/app/api/user/skin/apply", new ApiService.Payload<JsonObject>(root)); status.Text = r.Text("message").Length > 0 ? r.Text("message") : "Đã Apply Skin."; });
                // Revert discards local slider edits by reloading state from the server and
                // rebuilding the screen.
                var revert = AsyncButton("Revert", ShowSkin);
                preview.IsEnabled = apply.IsEnabled = revert.IsEnabled = native;
                preview.ToolTip = apply.ToolTip = revert.ToolTip = native ? "Native Skin verified" : "Native Skin chưa được web bật hoặc tài khoản chưa đủ quyền";
                actions.Children.Add(preview); actions.Children.Add(revert); actions.Children.Add(apply);
                shell.Children.Add(actions);
            }
        }
        catch (Exception ex)
        {
            // Any failure, including one after partial rendering, leaves only the error label.
            shell.Children.Clear();
            shell.Children.Add(Label("Không tải được Edit Skin · " + ex.Message, 13, false, "#E8A29C"));
        }
    }
}
