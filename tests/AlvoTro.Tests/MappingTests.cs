/*
 * Checks that LvarMapping.Load reads l_vars.json into a TriplePressureMapping of three inputs,
 * each an lvar name with a scale and an offset. A good file gives its mapping with no error. If an
 * entry is bad, that input and any input the file leaves out keep their defaults, and the error
 * names them. A missing file gives the defaults with no error, and text that is not JSON gives the
 * default mapping with an error.
 */
using AlvoTro.Core.Mapping;

namespace AlvoTro.Tests;

public class MappingTests
{
    [Fact]
    public void AGoodFileGivesItsMapping()
    {
        using var folder = new TempFolder();
        var path = folder.File("l_vars.json");
        File.WriteAllText(path, """
            { "accumulator": { "lvar": "L:ACCU", "scale": 2, "offset": 5 },
              "leftBrake": { "lvar": "L:LEFT", "scale": 1, "offset": 0 },
              "rightBrake": { "lvar": "L:RIGHT", "scale": 1, "offset": 0 } }
            """);

        var result = LvarMapping.Load(path);

        Assert.Null(result.Error);
        // Comparing against a new InputMapping checks the lvar, the scale of 2 and the offset of 5
        // at once.
        Assert.Equal(new InputMapping("L:ACCU", 2, 5), result.Mapping.Accumulator);
        Assert.Equal("L:RIGHT", result.Mapping.RightBrake.Lvar);
    }

    [Fact]
    public void ABadEntryKeepsTheDefaultsAndIsNamed()
    {
        using var folder = new TempFolder();
        var path = folder.File("l_vars.json");
        File.WriteAllText(path, """
            { "accumulator": { "lvar": "L:ACCU", "scale": 2, "offset": 5 },
              "leftBrake": { "lvar": "L:LEFT", "scale": "big", "offset": 0 } }
            """);

        var result = LvarMapping.Load(path);

        Assert.Equal("L:ACCU", result.Mapping.Accumulator.Lvar);
        Assert.Equal(TriplePressureMapping.Default.LeftBrake, result.Mapping.LeftBrake);
        Assert.Equal(TriplePressureMapping.Default.RightBrake, result.Mapping.RightBrake);
        // The error names each input kept at its default, quoted and comma-separated: here the bad
        // leftBrake and the absent rightBrake.
        Assert.Contains("\"leftBrake\", \"rightBrake\"", result.Error);
        Assert.DoesNotContain("accumulator", result.Error);
    }

    [Fact]
    public void NoFileIsTheDefaultAndInvalidJsonSaysSo()
    {
        using var folder = new TempFolder();
        // With no file there is no error, not just default values.
        Assert.Equal(new LvarMappingLoadResult(TriplePressureMapping.Default, null), LvarMapping.Load(folder.File("l_vars.json")));

        File.WriteAllText(folder.File("l_vars.json"), "{ nope");
        var result = LvarMapping.Load(folder.File("l_vars.json"));
        // Same, not Equal: the default instance itself comes back.
        Assert.Same(TriplePressureMapping.Default, result.Mapping);
        Assert.NotNull(result.Error);
    }
}
