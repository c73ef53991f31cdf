using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(AlvoTro.Tests.TestApp))]

namespace AlvoTro.Tests;

/// <summary>The program's own App on the headless platform: no display is needed.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<AlvoTro.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>A folder of its own for a test, removed after it.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("alvotro-").FullName;
    public string File(string name) => System.IO.Path.Combine(Path, name);
    public void Dispose() => Directory.Delete(Path, recursive: true);
}
