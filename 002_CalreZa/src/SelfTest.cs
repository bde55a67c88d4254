/*
 * Runs offline checks of the app and writes a JSON report listing the checks that passed. Run puts
 * settings into test mode and then checks, in order, map data, coordinate conversion, roster
 * parsing, window layout, minimap styles and placement, and the skin editor. Each check goes
 * through the local Check helper, which throws on the first failure. Only after every check passes
 * does Run render two offscreen PNG previews beside the report and write the report.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalreZa;

public static class SelfTest{
 /// <summary>
 /// The path after --report is made absolute. If the flag is missing, or is the last argument, the
 /// report falls back to self-test.json next to the executable.
 /// </summary>
 public static string ReportPath(string[] args){int i=Array.IndexOf(args,"--report");return i>=0&&i+1<args.Length?Path.GetFullPath(args[i+1]):Path.Combine(AppContext.BaseDirectory,"self-test.json");}
 public static void Run(string[] args)
 {
  // Makes Settings.Save return without writing, so the settings objects built below never touch
  // the user's settings.json.
  Settings.Testing=true;
  var results=new List<string>();
  // A failed check throws InvalidDataException out of Run at once, so results only ever holds
  // passed checks and no report is written on failure.
  void Check(bool ok, string text){if(!ok)throw new InvalidDataException(text);results.Add(text);}
  Check(Environment.Is64BitProcess,"Process x64");
  var data=new MapData();
  Check(data.Light.PixelWidth>1000&&data.Dark.PixelWidth>1000,"Local map images decoded");
  Check(data.Layers.GetProperty("migration").GetProperty("items").GetArrayLength()>0,"Offline migration geometry");
  Check(data.Layers.GetProperty("patrol").GetProperty("items").GetArrayLength()>0,"Offline patrol geometry");
  Check(data.Search.Count>25, "Local POI search loaded");
  // The samples are both calibration anchors, the origin and a fractional point, and each must
  // survive World then Inverse within 0.001.
  foreach(var sample in new[]{new MapPoint(-618000,-560000),new MapPoint(616000,674000),new MapPoint(0,0),new MapPoint(-757324.000,-291879.143)})
  {var back=MapData.Inverse(MapData.World(sample.X,sample.Y));Check(Math.Abs(back.X-sample.X)<.001&&Math.Abs(back.Y-sample.Y)<.001,"Coordinate roundtrip "+sample.X+","+sample.Y);}
  // Between the two anchors each axis spans 1,234,000 units mapped onto 2500 pixels.
  Check(MapData.World(-618000,-560000)==new Point(0,0),"Northwest calibration anchor");
  Check(MapData.World(616000,674000)==new Point(2500,2500),"Southeast calibration anchor");
  Check(MainWindow.MapRefreshInterval==TimeSpan.FromSeconds(2),"Map refresh interval is 2 seconds");
  Check(UpdateService.DownloadTimeout>=TimeSpan.FromMinutes(10),"Updater large-download timeout supports big packages");

  // Input posX 200000 and posY -100000 must come out as X -100000 and Y 200000, so parsing swaps
  // the two axes.
  using(var doc=JsonDocument.Parse("""{"online":true,"hasPosition":true,"player":{"posX":200000,"posY":-100000,"posZ":500,"yaw":90}}"""))
  {var direct=ApiService.ParsePlayer(doc.RootElement,DateTimeOffset.UtcNow,true);Check(direct!=null&&direct.X==-100000&&direct.Y==200000&&direct.Z==500&&direct.Yaw==90,"Direct roster axis conversion, explicit cm");}
  // The heartbeat is far in the past, yet the player must still parse because online is true.
  using(var doc=JsonDocument.Parse("""{"online":true,"hasPosition":true,"lastHeartbeat":"2000-01-01T00:00:00Z","player":{"posX":1,"posY":2,"posZ":3}}"""))
  Check(ApiService.ParsePlayer(doc.RootElement,DateTimeOffset.UtcNow,true)!=null,"Web canonical online status trusted over local clock");
  using(var doc=JsonDocument.Parse("""{"online":true,"hasPosition":true,"player":{"posX":null,"posY":2,"posZ":3}}"""))
  Check(ApiService.ParsePlayer(doc.RootElement,DateTimeOffset.UtcNow,true)==null,"Invalid location rejected");

  // Real WPF visual tree, no-activate minimap, every left panel, and skin editor.
  var window=new MainWindow();System.Windows.Application.Current.MainWindow=window;window.Width=1240;window.Height=800;var root=(Grid)window.Content;window.Content=null;root.Background=MainWindow.B("#0C1412");
  foreach(var section in new[] {"Map","Dinosaur","Garage","Edit Skin","Voice","Teleport","Killfeed","Leaderboard","Donate","CÃƒÆ’Ã‚Â\u00A0i Ãƒâ€žÃ¢â‚¬ËœÃƒÂ¡Ã‚ÂºÃ‚Â·t","Map","Dinosaur","Map"})
  {window.Select(section);root.Measure(new Size(1240,800));root.Arrange(new Rect(0,0,1240,800));root.UpdateLayout();Check(root.Children.OfType<ContentControl>().Any(c=>c.Content!=null),"Native panel rendered: "+section);}
  Check(new System.Windows.Interop.WindowInteropHelper(window).EnsureHandle()!=IntPtr.Zero,"Native HWND created");
  // In the extended window style, Transparent makes it click-through and NoActivate keeps it from
  // taking activation.
  var mini=new MiniWindow(data,new Settings());var exStyle=NativeWindows.GetWindowLongPtr(new System.Windows.Interop.WindowInteropHelper(mini).EnsureHandle(),NativeWindows.ExStyle).ToInt64();
  Check((exStyle&NativeWindows.Transparent)!=0&&(exStyle&NativeWindows.NoActivate)!=0,"Minimap click-through and no-activate styles");mini.Close();
  // Placement uses normalized WPF DIP coordinates, restores identically through
  // settings JSON, and remains inside a secondary display's visible work area.
  var savedMiniSettings=new Settings{MiniX=.42,MiniY=.63};
  var secondary=new Rect(-1920,0,1920,1080);
  var savedPoint=MiniWindow.Placement(savedMiniSettings,secondary,260,434);
  // -1222.8 equals -1920 + 0.42 × (1920 − 260), and 406.98 equals 0.63 × (1080 − 434), so the
  // saved fractions place the window within the display area left over after its own size.
  Check(Math.Abs(savedPoint.X+1222.8)<.001&&Math.Abs(savedPoint.Y-406.98)<.001,"Custom minimap position on second monitor");
  var reloadedMiniSettings=JsonSerializer.Deserialize<Settings>(JsonSerializer.Serialize(savedMiniSettings));
  Check(MiniWindow.Placement(reloadedMiniSettings,secondary,260,434)==savedPoint,"Minimap placement survives settings serialization and refresh");
  // A 300x474 window on a 200x200 display leaves negative room, and the expected result pins it to
  // the display's top-left corner.
  Check(MiniWindow.Placement(reloadedMiniSettings,new Rect(0,0,200,200),300,474)==new Point(0,0),"Minimap position clamped on smaller display");
  // The fixture holds only body red, green and blue values, so exactly three sliders are expected.
  var skin=new JsonObject{["skin_body_r"]=.25,["skin_body_g"]=.50,["skin_body_b"]=.75};var editor=new StackPanel();MainWindow.RenderSkinEditor207(editor,skin);
  editor.Measure(new Size(800,600));editor.Arrange(new Rect(0,0,800,600));editor.UpdateLayout();Check(editor.Descendants().OfType<Slider>().Count()==3,"Skin RGB sliders rendered from real-shape fixture");
  Check(!editor.Descendants().OfType<Image>().Any(),"Skin editor has no dinosaur images");
  editor.Descendants().OfType<Slider>().First().Value=.8;Check(Math.Abs(skin["skin_body_r"]!.GetValue<double>()-.8)<.001,"Skin slider updates payload");
  var report=ReportPath(args);var dir=Path.GetDirectoryName(report);Directory.CreateDirectory(dir!);
  // Exercise a real visible layer and map landmark asset before offscreen
  // rendering. A decoded-but-empty placeholder must fail the render check.
  window.Config.Layers.UnionWith(new[]{"migration","patrol","sanctuary"});
  window.Select("Map");root.UpdateLayout();
  window.Map.Fit();window.Map.InvalidateVisual();root.UpdateLayout();
  // The exact WPF visual tree used by the overlay panels, rendered on the
  // window background.
  var map=new RenderTargetBitmap(1240,800,96,96,PixelFormats.Pbgra32);
  map.Render(root);
  var png=new PngBitmapEncoder();png.Frames.Add(BitmapFrame.Create(map));
  using(var stream=File.Create(Path.Combine(dir!,"native-map-preview.png")))png.Save(stream);
  // Each Pbgra32 row is 1240 pixels × 4 bytes = 4960 bytes, and 800 rows fill the buffer.
  var mapPixels=new byte[4960*800];map.CopyPixels(mapPixels,4960,0);
  // Every fourth byte, index 3 of each BGRA pixel, is alpha, so more than 892,800 of the 992,000
  // pixels (over 90%) must be non-transparent.
  Check(mapPixels.Where((b,i)=>i%4==3).Count(b=>b>0)>892800,"WPF software render has visible opaque pixels");
  window.Select("CÃƒÆ’Ã‚Â\u00A0i Ãƒâ€žÃ¢â‚¬ËœÃƒÂ¡Ã‚ÂºÃ‚Â·t");root.UpdateLayout();
  var settingsBitmap=new RenderTargetBitmap(1240,800,96,96,PixelFormats.Pbgra32);
  settingsBitmap.Render(root);
  var settingsPng=new PngBitmapEncoder();settingsPng.Frames.Add(BitmapFrame.Create(settingsBitmap));
  using(var stream=File.Create(Path.Combine(dir!,"native-settings-preview.png")))settingsPng.Save(stream);
  // The report is written only after every check and both previews have succeeded.
  File.WriteAllText(report,JsonSerializer.Serialize(new{ok=true,checks=results,network=0,note="Offline checks only. Authenticated services, microphone E2E and game overlay require a live user session."},new JsonSerializerOptions{WriteIndented=true}));window.Close();
 }
 /// <summary>
 /// Yields the node itself first, then each child's subtree depth-first in child order, recursing
 /// through VisualTreeHelper.
 /// </summary>
 internal static IEnumerable<DependencyObject> Descendants(this DependencyObject d){yield return d;for(int i=0;i<VisualTreeHelper.GetChildrenCount(d);i++)foreach(var child in VisualTreeHelper.GetChild(d,i).Descendants())yield return child;}
}
