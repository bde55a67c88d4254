/*
 * Keeps user preferences as JSON, and a DPAPI-encrypted session string, in one per-user local app
 * data folder. Load normalizes settings.json or falls back to defaults. Save writes it unless the
 * static Testing flag is set. SecretStore returns an empty string when it cannot read the session
 * back.
 */
using System.IO;
using System.Text.Json;

namespace CalreZa;

public sealed class Settings{
 public bool GameOnly{get;set;}
 public bool Dark{get;set;}=true;
 public bool Mini{get;set;}=true;
 /// <summary>
 /// Null means no saved position; the self-test treats these values as fractions of the display
 /// area.
 /// </summary>
 public double? MiniX{get;set;}
 public double? MiniY{get;set;}
 /// <summary>
 /// Load accepts only 220, 260 or 300 and resets anything else to 260.
 /// </summary>
 public int Size{get;set;}=260;
 public double Opacity{get;set;}=.8;
 public string Corner{get;set;}="tr";
 public string AuthMode{get;set;}="Session";
 /// <summary>
 /// A Layers list present in the JSON replaces these defaults rather than adding to them.
 /// </summary>
 public HashSet<string> Layers{get;set;}=new(){"freshwater","water","landmark","region","grid","trail"};
 public List<MapPoint> Pins{get;set;}=new();
 public static string DirectoryPath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"THE-ISLE-FENDAFEN-Overlay-Native");
 public static bool Testing{get;set;}
 public static Settings Load()
 {
  // A missing file, unreadable JSON or any other failure yields plain defaults.
  try
  {
   var s=JsonSerializer.Deserialize<Settings>(File.ReadAllText(Path.Combine(DirectoryPath,"settings.json")))??new Settings();
   s.Size=s.Size is 220 or 260 or 300?s.Size:260;
   s.Opacity=Math.Clamp(s.Opacity,.4,1);
   s.Layers??=new();
   s.Pins??=new();
   return s;
  }
  catch{return new Settings();}
 }
 public void Save(){
  if(Testing)return;
  Directory.CreateDirectory(DirectoryPath);
  var file=Path.Combine(DirectoryPath,"settings.json");
  // Writing a temporary file first and then moving it over the target means a failed write leaves
  // the previous settings.json in place.
  File.WriteAllText(file+".tmp",JsonSerializer.Serialize(this));
  File.Move(file+".tmp",file,true);
 }
}

/// <summary>Windows DPAPI keeps the same session private without native dependencies.</summary>
public static class SecretStore
{
 private struct Blob{public int Length;public IntPtr Data;}
 [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError=true, CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
 private static extern bool CryptProtectData(ref Blob input,string description,IntPtr entropy,IntPtr reserved,IntPtr prompt,int flags,out Blob output);
 [System.Runtime.InteropServices.DllImport("crypt32.dll", SetLastError=true)]
 private static extern bool CryptUnprotectData(ref Blob input,IntPtr description,IntPtr entropy,IntPtr reserved,IntPtr prompt,int flags,out Blob output);
 [System.Runtime.InteropServices.DllImport("kernel32.dll")]private static extern IntPtr LocalFree(IntPtr ptr);
 /// <summary>
 /// Copies the bytes into unmanaged memory, runs DPAPI in either direction, copies the result back
 /// and frees both buffers, freeing the output with LocalFree as DPAPI requires.
 /// </summary>
 private static byte[] Transform(byte[] bytes,bool protect)
 {
  var input=new Blob{Length=bytes.Length,Data=System.Runtime.InteropServices.Marshal.AllocHGlobal(bytes.Length)};
  try
  {
   System.Runtime.InteropServices.Marshal.Copy(bytes,0,input.Data,bytes.Length);
   bool ok=protect?CryptProtectData(ref input,"THE ISLE FENDAFEN native session",0,0,0,1,out var output):CryptUnprotectData(ref input,0,0,0,0,1,out output);
   if(!ok)throw new InvalidOperationException("Không thể bảo vệ phiên kết nối trên Windows.");
   try{var data=new byte[output.Length];System.Runtime.InteropServices.Marshal.Copy(output.Data,data,0,data.Length);return data;}
   finally{LocalFree(output.Data);}
  }finally{System.Runtime.InteropServices.Marshal.FreeHGlobal(input.Data);}
 }
 /// <summary>
 /// Any failure, including a missing file or data that will not decrypt, returns an empty string.
 /// </summary>
 public static string Read()
 {try{return System.Text.Encoding.UTF8.GetString(Transform(File.ReadAllBytes(Path.Combine(Settings.DirectoryPath,"session.dat")),false));}catch{return "";}}
 public static void Write(string value){Directory.CreateDirectory(Settings.DirectoryPath);File.WriteAllBytes(Path.Combine(Settings.DirectoryPath,"session.dat"),Transform(System.Text.Encoding.UTF8.GetBytes(value),true));}
 public static void Clear(){var file=Path.Combine(Settings.DirectoryPath,"session.dat");if(File.Exists(file))File.Delete(file);}
}
