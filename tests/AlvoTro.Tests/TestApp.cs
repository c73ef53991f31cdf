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

/// <summary>Environment variables set for a test, and put back as they were after it.</summary>
public sealed class EnvironmentScope : IDisposable
{
    private readonly Dictionary<string, string?> _saved = [];

    public EnvironmentScope(params (string Name, string? Value)[] variables)
    {
        foreach (var (name, value) in variables)
        {
            _saved[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }
    }

    public void Dispose()
    {
        foreach (var (name, value) in _saved) Environment.SetEnvironmentVariable(name, value);
    }
}
