using System.IO;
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
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "mine");
        try
        {
            var error = Assert.Throws<IOException>(() => Program.Install(dir, false));
            Assert.Contains("không phải bản cài", error.Message);
            Assert.True(File.Exists(Path.Combine(dir, "notes.txt")));
        }
        finally { Directory.Delete(dir, true); }
    }
}
