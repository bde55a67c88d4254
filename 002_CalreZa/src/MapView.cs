/*
 * Draws a square 2500-unit map with image overlays, JSON-defined shapes and labels, user pins, a
 * movement trail and the player's marker, and turns mouse input into panning, anchored zooming and
 * pin placement. Map-space points are placed on screen from Center and Zoom through Screen and
 * ScreenToMap, and world positions pass through MapData.World and MapData.Inverse on the way.
 * OnRender can itself overwrite Center and Zoom in follow or mini mode, so those values are only
 * settled after a render. JsonExtensions reads layer items and yields "" or false for missing or
 * malformed fields.
 */
global using System;
global using System.Collections.Concurrent;
global using System.Collections.Generic;
global using System.ComponentModel;
global using System.Diagnostics;
global using System.Globalization;
global using System.Linq;
global using System.Net;
global using System.Net.Http;
global using System.Net.Http.Headers;
global using System.Net.Sockets;
global using System.Net.WebSockets;
global using System.Runtime.InteropServices;
global using System.Security.Cryptography;
global using System.Text;
global using System.Text.Json;
global using System.Text.RegularExpressions;
global using System.Windows;
global using System.Windows.Controls;
global using System.Windows.Input;
global using System.Windows.Media;
global using System.Windows.Media.Imaging;
global using SIPSorcery.Media;
global using SIPSorcery.Net;

namespace CalreZa;

public sealed class MapView : FrameworkElement
{
    /// <summary>
    /// drag holds the press position while the left button is down, and dragCenter holds Center at
    /// that moment; dragged tells a pan apart from a click.
    /// </summary>
    Point? drag; Point dragCenter; bool dragged;
    public MapData Data { get; }
    public Settings Settings { get; }
    public PlayerState? Player { get; set; }
    public List<MapPoint> Trail { get; } = new();
    public bool Mini { get; init; }
    public bool Follow { get; set; }
    /// <summary>
    /// Screen pixels per map unit, so at .25 the 2500-unit map spans 625 pixels.
    /// </summary>
    public double Zoom { get; private set; } = .25;
    public Point Center { get; private set; } = new(1250, 1250);
    public event Action<string>? Status;
    public event Action? Changed;
    public MapView(MapData data, Settings settings)
    {
        Data = data; Settings = settings; ClipToBounds = true; Focusable = true;
        // Only the main, non-following view refits on resize; mini and follow views get their
        // centre and zoom from OnRender.
        SizeChanged += (_, _) => { if (!Mini && !Follow) Fit(); InvalidateVisual(); };
        MouseWheel += (_, e) => { ZoomAt(e.Delta > 0 ? 1.2 : 1 / 1.2, e.GetPosition(this)); e.Handled = true; };
        MouseLeftButtonDown += (_, e) => { Focus(); drag = e.GetPosition(this); dragCenter = Center; dragged = false; CaptureMouse(); };
        MouseMove += (_, e) =>
        {
            var p = e.GetPosition(this);
            if (drag is Point start)
            {
                var delta = p - start;
                // Movement of 4 pixels or less counts as click jitter; once set, dragged stays
                // true until the next press.
                if (delta.Length > 4) dragged = true;
                // The pixel offset divided by Zoom gives map units, subtracted so the map moves
                // with the cursor: a 100 px drag right at zoom .5 moves Center 200 units left.
                if (dragged) { Follow = false; Center = dragCenter - delta / Zoom; InvalidateVisual(); }
            }
            var world = MapData.Inverse(ScreenToMap(p));
            Status?.Invoke($"X {world.X:N0}  ·  Y {world.Y:N0} cm");
        };
        MouseLeftButtonUp += (_, e) =>
        {
            // Only a press and release without a drag adds a pin; drag is null here if capture was
            // lost in between.
            if (drag is not null && !dragged)
            {
                var point = MapData.Inverse(ScreenToMap(e.GetPosition(this)));
                Settings.Pins.Add(point with { Name = $"Điểm {Settings.Pins.Count + 1}" });
                Settings.Save(); Changed?.Invoke();
            }
            drag = null; ReleaseMouseCapture(); InvalidateVisual();
        };
        // Clearing drag on capture loss keeps the following mouse-up from adding a pin.
        LostMouseCapture += (_, _) => drag = null;
    }
    /// <summary>
    /// Fits 94% of the shorter side: an 800×600 view gives 600 × .94 / 2500 ≈ .226, with .045 as
    /// the floor that ZoomAt also uses.
    /// </summary>
    public void Fit() { Center = new(1250, 1250); Zoom = Math.Max(.045, Math.Min(ActualWidth, ActualHeight) * .94 / 2500); Follow = false; InvalidateVisual(); }
    /// <summary>
    /// Raises Zoom to at least .72 but keeps a higher zoom; .72 is above the .65 threshold at which
    /// OnRender shows all labels.
    /// </summary>
    public void Locate(MapPoint p) { Center = MapData.World(p.X, p.Y); Zoom = Math.Max(Zoom, .72); Follow = false; InvalidateVisual(); }
    public void ZoomAt(double factor, Point? anchor = null)
    {
        var a = anchor ?? new(ActualWidth / 2, ActualHeight / 2);
        // The anchor's map position is taken before zooming so that Center can be solved for the
        // same point to stay under the anchor.
        var before = ScreenToMap(a); Zoom = Math.Clamp(Zoom * factor, .045, 6);
        // An anchor 100 px right of the middle, zooming .5 to .6, moves Center from 200 to about
        // 166.7 units left of that map point.
        Center = before - new Vector((a.X - ActualWidth / 2) / Zoom, (a.Y - ActualHeight / 2) / Zoom);
        Follow = false; InvalidateVisual();
    }
    /// <summary>
    /// ScreenToMap and Screen are exact inverses for a given Center, Zoom and control size.
    /// </summary>
    Point ScreenToMap(Point p) => new(Center.X + (p.X - ActualWidth / 2) / Zoom, Center.Y + (p.Y - ActualHeight / 2) / Zoom);
    Point Screen(Point m) => new(ActualWidth / 2 + (m.X - Center.X) * Zoom, ActualHeight / 2 + (m.Y - Center.Y) * Zoom);
    Point World(double x, double y) => Screen(MapData.World(x, y));
    public void UpdatePlayer(PlayerState? p)
    {
        Player = p;
        // A point joins the trail only when its X plus Y distance from the last one exceeds 100;
        // beyond 2000 points the oldest is dropped.
        if (p is not null && (Trail.Count == 0 || Math.Abs(Trail[^1].X - p.X) + Math.Abs(Trail[^1].Y - p.Y) > 100))
        { Trail.Add(new(p.X, p.Y, "")); if (Trail.Count > 2000) Trail.RemoveAt(0); }
        InvalidateVisual();
    }
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        // Rendering writes Center and Zoom: the minimap follows the player at zoom .8, or without
        // a player shows the whole map across its width.
        if ((Follow || Mini) && Player is not null) { Center = MapData.World(Player.X, Player.Y); if (Mini) Zoom = .8; }
        else if (Mini) { Center = new(1250, 1250); Zoom = ActualWidth / 2500; }
        // The minimap is clipped to a circle; the clip is popped before the north label is drawn.
        dc.PushClip(Mini ? new EllipseGeometry(new(0, 0, ActualWidth, ActualHeight)) : new RectangleGeometry(new(0, 0, ActualWidth, ActualHeight)));
        dc.DrawRectangle(Brushes.Black, null, new(0, 0, ActualWidth, ActualHeight));
        // origin is the map's top-left corner on screen and length its side in pixels, shared by
        // the images and radius scaling.
        var origin = Screen(new(0, 0)); var length = 2500 * Zoom;
        var mapRect = new Rect(origin, new Size(length, length));
        dc.DrawImage(Settings.Dark ? Data.Dark : Data.Light, mapRect);
        if (Settings.Layers.Contains("freshwater")) dc.DrawImage(Data.Water, mapRect);
        if (Settings.Layers.Contains("structures")) dc.DrawImage(Data.Structures, mapRect);
        // 21 lines each way, every 125 map units, divide the map into a 20×20 grid.
        if (Settings.Layers.Contains("grid")) { var pen = new Pen(new SolidColorBrush(Color.FromArgb(55, 210, 220, 210)), .5); for (int i = 0; i <= 20; i++) { int m = i * 125; dc.DrawLine(pen, Screen(new(m, 0)), Screen(new(m, 2500))); dc.DrawLine(pen, Screen(new(0, m)), Screen(new(2500, m))); } }
        foreach (var def in MapData.Definitions)
        {
            if (!Settings.Layers.Contains(def.Id)) continue;
            // Enabled layers with no data in Data.Layers are skipped.
            if (!Data.Layers.TryGetProperty(def.Id, out var layer)) continue;
            var color = (Color)ColorConverter.ConvertFromString(def.Color);
            var stroke = new SolidColorBrush(color);
            // The fill reuses the layer colour at alpha 36 of 255.
            var fill = new SolidColorBrush(Color.FromArgb(36, color.R, color.G, color.B));
            foreach (var item in layer.GetProperty("items").EnumerateArray())
            {
                var label = item.Text("label"); Point? center = null;
                // Items with two or more points become a closed polygon labelled at the average of
                // its vertices; otherwise an x/y item is used.
                if (item.TryGetProperty("points", out var pointsElement) && pointsElement.GetArrayLength() > 1)
                {
                    var pts = pointsElement.EnumerateArray().Select(ToScreen).ToArray(); var g = new StreamGeometry();
                    using (var c = g.Open()) { c.BeginFigure(pts[0], true, true); c.PolyLineTo(pts.Skip(1).ToArray(), true, false); }
                    dc.DrawGeometry(fill, new Pen(stroke, 1.2), g); center = new(pts.Average(v => v.X), pts.Average(v => v.Y));
                }
                else if (item.TryNumber("x", out var x) && item.TryNumber("y", out var y))
                {
                    var p = World(x, y); center = p;
                    // Radius in metres times 100, over 1234000, times length: 617 m gives .05 of
                    // the map side, about 31 px when length is 625.
                    if (item.TryNumber("radius_m", out var radius)) dc.DrawEllipse(fill, new Pen(stroke, 1.2), p, radius * 100 / 1234000 * length, radius * 100 / 1234000 * length);
                    else if (layer.Text("kind") != "label") dc.DrawEllipse(stroke, new Pen(Brushes.Black, 1), p, 3, 3);
                }
                // The minimap shows no labels; at zoom .65 or below, only region and landmark
                // labels appear.
                if (!Mini && label.Length > 0 && center is Point at) if (Zoom > .65 || def.Id is "region" or "landmark") Text(dc, label, at, stroke, def.Id == "region" ? 12 : 10);
            }
        }
        if (Settings.Layers.Contains("trail") && Trail.Count > 1) for (int i = 1; i < Trail.Count; i++) dc.DrawLine(new Pen(Brushes.Gold, 1.5), World(Trail[i - 1].X, Trail[i - 1].Y), World(Trail[i].X, Trail[i].Y));
        foreach (var pin in Settings.Pins) { var p = World(pin.X, pin.Y); dc.DrawEllipse(Brushes.DeepSkyBlue, new Pen(Brushes.Black, 1), p, 5, 5); if (!Mini) Text(dc, pin.Name, p + new Vector(9, -14), Brushes.LightSkyBlue, 11); }
        if (Player is { } pl)
        {
            var p = World(pl.X, pl.Y); dc.DrawEllipse(Brushes.Yellow, new Pen(Brushes.Black, 2), p, 7, 7);
            if (pl.Yaw is double yaw)
            {
                // forward is (sin r, -cos r), so r = 0 points up the screen; yaw 5 gives r = 90°
                // and an arrow pointing right.
                var r = (yaw + 85) * Math.PI / 180; var forward = new Vector(Math.Sin(r), -Math.Cos(r)); var side = new Vector(-forward.Y, forward.X); var g = new StreamGeometry();
                // The arrow tip is 24 px ahead, and its 12 px wide base sits 8 px ahead of the
                // player dot.
                using (var c = g.Open()) { c.BeginFigure(p + forward * 24, true, true); c.LineTo(p + forward * 8 + side * 6, true, false); c.LineTo(p + forward * 8 - side * 6, true, false); }
                dc.DrawGeometry(Brushes.Yellow, new Pen(Brushes.Black, 1), g);
            }
            if (!Mini) Text(dc, "BẠN", p + new Vector(12, -18), Brushes.Yellow, 12);
        }
        // The north label is drawn after Pop, so the circular minimap clip does not cut it.
        dc.Pop(); Text(dc, "N ↑", new(ActualWidth / 2 - 10, 12), Brushes.LightGoldenrodYellow, 12);
    }
    void Text(DrawingContext dc, string value, Point p, Brush brush, double size)
    {
        // Labels whose anchor lies more than 180 px sideways or 30 px vertically off the view are
        // not drawn.
        if (p.X < -180 || p.X > ActualWidth + 180 || p.Y < -30 || p.Y > ActualHeight + 30) return;
        var t = new FormattedText(value, CultureInfo.GetCultureInfo("vi-VN"), FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // A black copy offset by one pixel is drawn first as a shadow under the coloured text.
        dc.DrawText(new FormattedText(value, CultureInfo.GetCultureInfo("vi-VN"), FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip), p + new Vector(1, 1)); dc.DrawText(t, p);
    }
    /// <summary>
    /// Each point element is a two-number array read as [x, y].
    /// </summary>
    Point ToScreen(JsonElement v) => World(v[0].GetDouble(), v[1].GetDouble());
}

public static class JsonExtensions
{
    /// <summary>
    /// Yields "" for non-object input, a missing key or a JSON null; any other value kind comes
    /// back as its ToString text.
    /// </summary>
    public static string Text(this JsonElement p, string key) => p.ValueKind == JsonValueKind.Object && p.TryGetProperty(key, out var v) && v.ValueKind != JsonValueKind.Null ? v.ToString() : "";
    /// <summary>
    /// Accepts JSON numbers or numeric strings parsed in invariant culture, rejects NaN and
    /// infinities, and leaves n at 0 on failure.
    /// </summary>
    public static bool TryNumber(this JsonElement p, string key, out double n) { n = 0; return p.ValueKind == JsonValueKind.Object && p.TryGetProperty(key, out var v) && (v.ValueKind == JsonValueKind.Number || v.ValueKind == JsonValueKind.String) && double.TryParse(v.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out n) && double.IsFinite(n); }
    /// <summary>
    /// Only a literal JSON true counts; strings or numbers such as "true" or 1 yield false.
    /// </summary>
    public static bool Yes(this JsonElement p, string key) => p.ValueKind == JsonValueKind.Object && p.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;
}

/// <summary>A world position in centimetres with an optional label (pins, POI search, trail).</summary>
public sealed record MapPoint(double X, double Y, string Name = "");
/// <summary>The signed-in player's position in world centimetres and facing in degrees.</summary>
public sealed record PlayerState(double X, double Y, double Z, double? Yaw);
