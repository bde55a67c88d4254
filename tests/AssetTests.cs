using System.IO;
using System.Text.Json;
using CalreZa;
using Xunit;

public class AssetTests
{
    // The map data MapData and MapView read is in the build output: a layer for each definition,
    // migration and patrol geometry, and more than 25 searchable labels (SelfTest's checks).
    [Fact]
    public void MapLayersCoverEveryDefinition()
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(MapData.Asset("map-layers/map-pois-v109.json")));
        var layers = doc.RootElement.GetProperty("layers");
        foreach (var def in MapData.Definitions) Assert.True(layers.TryGetProperty(def.Id, out _), def.Id);
        Assert.NotEqual(0, layers.GetProperty("migration").GetProperty("items").GetArrayLength());
        Assert.NotEqual(0, layers.GetProperty("patrol").GetProperty("items").GetArrayLength());
        Assert.True(layers.EnumerateObject().SelectMany(l => l.Value.GetProperty("items").EnumerateArray()).Count(i => i.Text("label").Length > 0) > 25);
        using var donate = JsonDocument.Parse(File.ReadAllText(MapData.Asset("donate-config.json")));
        Assert.NotEqual("", donate.RootElement.Text("accountNumber"));
    }
}
