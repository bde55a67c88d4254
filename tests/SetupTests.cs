/*
 * Runs the installer's Install against temporary directories. It must refuse a drive root and a
 * folder holding files it did not install. It must extract the embedded payload, checked by
 * SHA-256, together with an installed-files.json marker that lists the product and its files. A
 * second install over that marker replaces the folder's contents and leaves no other directory
 * beside it.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using OverlaySetup;
using Xunit;

public class SetupTests
{
    [Fact]
    public void InstallRefusesADriveRoot() => Assert.Throws<IOException>(() => Program.Install(Path.GetPathRoot(Path.GetTempPath())!, false));

    [Fact]
    public void InstallRefusesAForeignFolder()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // A file with no install marker makes the folder foreign. The test then checks the refused
        // install left that file in place.
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "mine");
        try
        {
            var error = Assert.Throws<IOException>(() => Program.Install(dir, false));
            Assert.Contains("không phải bản cài", error.Message);
            Assert.True(File.Exists(Path.Combine(dir, "notes.txt")));
        }
        finally { Directory.Delete(dir, true); }
    }

    // What --extract does: the embedded payload passes its hash check, lands whole with its marker,
    // and a second install replaces the first.
    [Fact]
    public void ExtractInstallsThePayloadAndReplacesAnEarlierInstall()
    {
        // The target folder does not exist yet, so Install must create it.
        var dir = Path.Combine(Directory.CreateTempSubdirectory().FullName, "app");
        try
        {
            try { Program.Install(dir, false); }
            catch (InvalidDataException ex) when (ex.Message.Contains("SHA-256"))
            {
                using var payload = typeof(Program).Assembly.GetManifestResourceStream("OverlayPayload")!;
                Assert.Fail("PayloadSha256 must be updated to " + Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant());
            }
            // A sample of runtime and asset files proves the payload landed whole.
            foreach (var file in new[] { "THE-ISLE-FENDAFEN-Overlay-Native.exe", "coreclr.dll", "hostfxr.dll", "PresentationFramework.dll", "Assets/gateway-map.png", "Assets/map-layers/map-pois-v109.json" })
                Assert.True(File.Exists(Path.Combine(dir, file)), file);
            using (var marker = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "installed-files.json"))))
            {
                Assert.Equal("THE-ISLE-FENDAFEN-Overlay-Native", marker.RootElement.GetProperty("product").GetString());
                Assert.Contains("Assets/map-layers/map-pois-v109.json", marker.RootElement.GetProperty("files").EnumerateArray().Select(f => f.GetString()));
            }
            // This file is not in the marker's list, so the second install must remove it.
            File.WriteAllText(Path.Combine(dir, "left-over.txt"), "old");
            Program.Install(dir, false);
            Assert.False(File.Exists(Path.Combine(dir, "left-over.txt")));
            Assert.True(File.Exists(Path.Combine(dir, "THE-ISLE-FENDAFEN-Overlay-Native.exe")));
            // Only the app folder may remain in the temp parent, with no leftover staging or
            // backup directory.
            Assert.Single(Directory.GetDirectories(Path.GetDirectoryName(dir)!));
        }
        finally { Directory.Delete(Path.GetDirectoryName(dir)!, true); }
    }
}
