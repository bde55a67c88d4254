/*
 * Renders either a per-species kill/death leaderboard or a recent kill feed into a given panel
 * from one API response. Both modes fetch first and then rebuild the panel. The leaderboard's
 * refresh button and species tabs call the method again with the same panel, so each navigation
 * step is a full re-render. The kill feed shows four summary counts and one card per event.
 * Failures appear as an error label appended to the panel.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace CalreZa;

public partial class MainWindow
{
    private async Task RenderLeaderboardPage(StackPanel body, bool leaderboard, string species)
    {
        // The panel is emptied while the request is in flight; if the request throws, the error
        // label is its only content.
        body.Children.Clear();
        JsonElement data;
        try
        {
            // The species is escaped for the query string; an empty species is sent as an empty
            // parameter, and the header labels it as all dinosaurs.
            data = await api.Get(leaderboard ? "/app/api/leaderboard?species=" + Uri.EscapeDataString(species) : "/app/api/killfeed?limit=160");
            // Cleared again once the data is here, so of two renders that overlap (a quick second
            // tab) only the last to arrive is drawn.
            body.Children.Clear();
            if (leaderboard)
            {
                var refresh = new DockPanel { Margin = new Thickness(3, 4, 3, 10) };
                // The refresh button awaits the re-render, while the species tabs below discard
                // the task; both re-enter this method with the same body, which it clears before
                // drawing.
                var button = AsyncButton("↻ Làm mới", () => RenderLeaderboardPage(body, true, species));
                DockPanel.SetDock(button, Dock.Right);
                refresh.Children.Add(button);
                refresh.Children.Add(Label(string.IsNullOrWhiteSpace(species) ? "Tất cả dinosaur" : "Loài · " + species, 13, true, "#C6ED81"));
                body.Children.Add(refresh);

                if (data.TryGetProperty("species", out var speciesData) && speciesData.ValueKind == JsonValueKind.Array)
                {
                    var tabs = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
                    // The all tab passes an empty species; every tab discards the returned task,
                    // so its errors surface only through this method's own catch label.
                    tabs.Children.Add(Button("Tất cả", () => _ = RenderLeaderboardPage(body, true, "")));
                    foreach (var item in speciesData.EnumerateArray())
                    {
                        // Each entry's ToString text is both the tab caption and the species sent
                        // back on click; s is declared inside the loop so every lambda keeps its
                        // own value.
                        var s = item.ToString();
                        tabs.Children.Add(Button(s, () => _ = RenderLeaderboardPage(body, true, s)));
                    }
                    // With horizontal scrolling the WrapPanel is measured without a width limit,
                    // so a long species list scrolls sideways instead of wrapping into more rows.
                    body.Children.Add(new ScrollViewer { Content = tabs, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled });
                }

                var head = new Grid { Margin = new Thickness(10, 8, 10, 4) };
                // 1 marks the star column and every other number is a fixed width; each row grid
                // below repeats the same list so its columns line up with the header.
                foreach (var w in new[] { 55d, 1, 150, 90, 90, 90 })
                    head.ColumnDefinitions.Add(w == 1 ? new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } : new ColumnDefinition { Width = new GridLength(w) });
                var headers = new[] { "#", "PLAYER", "SPECIES", "KILLS", "DEATHS", "K/D" };
                for (var i = 0; i < headers.Length; i++)
                {
                    var tb = Label(headers[i], 10, true, "#97A99F");
                    Grid.SetColumn(tb, i);
                    head.Children.Add(tb);
                }
                body.Children.Add(head);
                if (data.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array)
                {
                    // n is the 1-based rank, taken from array order rather than from any field.
                    var n = 0;
                    foreach (var row in rows.EnumerateArray())
                    {
                        n++;
                        var grid = new Grid();
                        foreach (var w in new[] { 55d, 1, 150, 90, 90, 90 })
                            grid.ColumnDefinitions.Add(w == 1 ? new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } : new ColumnDefinition { Width = new GridLength(w) });
                        // The 00 format pads ranks to two digits: 1 becomes 01, and 12 stays 12.
                        var values = new[] { $"{n:00}", row.Text("name"), row.Text("species"), row.Text("kills"), row.Text("deaths"), row.Text("kd") };
                        for (var i = 0; i < values.Length; i++)
                        {
                            // Empty values show a dash. The rank and name columns are bold and the
                            // name is larger. The top three get a gold rank colour and, below, a
                            // lighter card.
                            var tb = Label(values[i].Length > 0 ? values[i] : "—", i == 1 ? 14 : 12, i <= 1, i == 0 && n <= 3 ? "#F0D78C" : "#E4EBE2");
                            Grid.SetColumn(tb, i);
                            grid.Children.Add(tb);
                        }
                        body.Children.Add(Card(grid, 8, n <= 3 ? "#182017" : "#111A16"));
                    }
                    // The empty message needs a rows array with no items; a response without rows
                    // draws only the header.
                    if (n == 0) body.Children.Add(Label("Chưa có dữ liệu xếp hạng.", 13, color: "#97A99F"));
                }
                // Returning keeps the leaderboard from falling through into the kill-feed layout.
                return;
            }

            var stats = new UniformGrid { Columns = 4, Margin = new Thickness(0, 6, 0, 12) };
            var totals = new[] { "last24h", "events", "pvp", "environment" };
            var labels = new[] { "24 GIỜ", "TỔNG EVENT", "PVP", "MÔI TRƯỜNG" };
            for (var i = 0; i < 4; i++)
            {
                // Index 0 reads last24h from the top level; the others read from totals and stay 0
                // when totals is absent.
                var value = "0";
                if (i == 0) value = data.Text("last24h");
                else if (data.TryGetProperty("totals", out var totalsData)) value = totalsData.Text(totals[i]);
                var panel = new StackPanel();
                panel.Children.Add(Label(labels[i], 9, true, "#97A99F"));
                panel.Children.Add(Label(value, 22, true, i == 2 ? "#F48781" : "#C6ED81"));
                stats.Children.Add(Card(panel, 12, "#111A16"));
            }
            body.Children.Add(stats);
            if (data.TryGetProperty("events", out var events) && events.ValueKind == JsonValueKind.Array)
                foreach (var e in events.EnumerateArray())
                {
                    // An event without a killer object counts as an environmental death, shown as
                    // Environment in grey; without a victim object the name is a dash.
                    var killer = e.TryGetProperty("killer", out var k) ? k.Text("name") : "Environment";
                    var killerSpecies = e.TryGetProperty("killer", out k) ? k.Text("species") : "";
                    var victim = e.TryGetProperty("victim", out var v) ? v.Text("name") : "—";
                    var victimSpecies = e.TryGetProperty("victim", out v) ? v.Text("species") : "";
                    // There are three columns: the killer on the left, a fixed 60-wide arrow
                    // column, and the victim with species and cause on the right.
                    var grid = new Grid();
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    var left = new StackPanel();
                    left.Children.Add(Label(killer, 14, true, killer == "Environment" ? "#97A99F" : "#F2C46D"));
                    if (killerSpecies.Length > 0) left.Children.Add(Label(killerSpecies, 10, color: "#97A99F"));
                    grid.Children.Add(left);
                    var arrow = Label("→", 22, true, "#C6ED81"); arrow.HorizontalAlignment = HorizontalAlignment.Center; Grid.SetColumn(arrow, 1); grid.Children.Add(arrow);
                    var right = new StackPanel();
                    right.Children.Add(Label(victim, 14, true, "#E4EBE2")); if (victimSpecies.Length > 0) right.Children.Add(Label(victimSpecies, 10, color: "#97A99F"));
                    right.Children.Add(Label(e.Text("cause"), 10, color: "#97A99F")); Grid.SetColumn(right, 2); grid.Children.Add(right);
                    // The event time sits above the killer–victim grid in the same card.
                    var stack = new StackPanel(); stack.Children.Add(Label(e.Text("time"), 9, color: "#718079")); stack.Children.Add(grid);
                    body.Children.Add(Card(stack, 10, "#111A16"));
                }
        }
        catch (Exception ex) { body.Children.Add(Label("Không tải được dữ liệu · " + ex.Message, 13, color: "#E8A29C")); }
    }
}
