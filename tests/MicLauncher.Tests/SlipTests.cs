// The slips mended in ModMetadataReader.
using System.IO.Compression;

namespace MicLauncher.Tests;

/// <summary>
/// Writes a jar holding only a neoforge.mods.toml and checks that ModMetadataReader reports the
/// NeoForge loader, the display name and each dependency's required flag.
/// </summary>
public sealed class SlipTests
{
    [Fact]
    public void NeoForgeOptionalDependencyAndHashInsideQuotes()
    {
        var jar = Path.Combine(Setup.Temp, "neo.jar");
        using (var zip = ZipFile.Open(jar, ZipArchiveMode.Create))
        using (var w = new StreamWriter(zip.CreateEntry("META-INF/neoforge.mods.toml").Open()))
            w.Write("[[mods]]\nmodId=\"neo\"\ndisplayName=\"Mod #1\" # comment\n[[dependencies.neo]]\nmodId=\"jei\"\ntype=\"optional\"\n[[dependencies.neo]]\nmodId=\"lib\"\ntype=\"required\"\n");
        var meta = ModMetadataReader.Read(jar);
        Assert.Equal(("NeoForge", "Mod #1"), (meta.Loader, meta.DisplayName));
        // Dependencies are expected in file order, with optional giving Required false and
        // required giving true.
        Assert.Equal([("jei", false), ("lib", true)], meta.Dependencies.Select(x => (x.ModId, x.Required)));
    }
}
