/*
 * Tests the update path from feed to restart with no network. Feed answers latest.yml with the
 * given text and any other request with five installer bytes. Start builds a FeedUpdateEngine at
 * version 1.0.0 whose runs are recorded, not started, inside an Updates that records each
 * UpdateState. A newer installer whose SHA-512 matches is saved in the folder, and a Restart runs
 * it only outside a flight. A wrong hash leaves no file, no state and no run.
 */
using System.Net;
using System.Security.Cryptography;
using AlvoTro.Core.Updates;

namespace AlvoTro.Tests;

public class UpdateTests
{
    private static readonly byte[] Installer = [1, 2, 3, 4, 5];

    /// <summary>A feed on no network: latest.yml and the installer answered from memory.</summary>
    private sealed class Feed(string latest) : HttpMessageHandler
    {
        /// <summary>
        /// A path ending in latest.yml gets the feed text; every other request, the installer
        /// download among them, gets Installer.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = request.RequestUri!.AbsolutePath.EndsWith("latest.yml") ? new StringContent(latest) : new ByteArrayContent(Installer),
            });
    }

    /// <summary>
    /// Parse reads version, path and sha512 from the top level; the files list repeats them.
    /// Without sha512, Parse gives null.
    /// </summary>
    private static string Latest(string sha512) => $"""
        version: 2.0.0
        files:
          - url: AlvoTro Setup 2.0.0.exe
            sha512: {sha512}
            size: 5
        path: AlvoTro Setup 2.0.0.exe
        sha512: '{sha512}'
        releaseDate: '2026-12-01T10:00:00.000Z'
        """;

    private static (Updates Updates, List<(string File, string Arguments)> Runs, List<UpdateState> States) Start(string latest, string folder)
    {
        var runs = new List<(string, string)>();
        var states = new List<UpdateState>();
        // Each run the engine asks for is added to runs as its file and arguments.
        var engine = new FeedUpdateEngine(new HttpClient(new Feed(latest)), "1.0.0", folder, (file, arguments) => runs.Add((file, arguments)))
        {
            // These are appended to the installer's own "/S --force-run", as the run checked below
            // shows.
            RestartArguments = "--simulated",
        };
        return (new Updates(engine, "1.0.0", states.Add), runs, states);
    }

    [Fact]
    public void TheFeedIsRead()
    {
        Assert.Equal(new UpdateFeed("2.0.0", "AlvoTro Setup 2.0.0.exe", "abc="), UpdateFeed.Parse(Latest("abc=")));
        Assert.Null(UpdateFeed.Parse("version: 2.0.0\npath: AlvoTro Setup 2.0.0.exe\n"));
    }

    [Fact]
    public async Task ANewerInstallerIsKeptHeldWhileFlyingAndRunOnRestart()
    {
        using var folder = new TempFolder();
        // The hash is the base64 SHA-512 of the five installer bytes, so the download is accepted.
        var (updates, runs, states) = Start(Latest(Convert.ToBase64String(SHA512.HashData(Installer))), folder.Path);

        await updates.Check("https://updates.invalid/alvotro");
        updates.SetFlightActive(true);

        // The last state names 1.0.0 and 2.0.0 with its flag set, and the installer is already on
        // disk.
        Assert.Equal(new UpdateState("1.0.0", "2.0.0", true), states[^1]);
        Assert.Equal(Installer, File.ReadAllBytes(folder.File("AlvoTro Setup 2.0.0.exe")));
        // While flying, Restart declines and runs nothing.
        Assert.False(updates.Restart());
        Assert.Empty(runs);

        updates.SetFlightActive(false);
        Assert.True(updates.Restart());
        // After the flight, Restart runs the saved installer with the restart arguments.
        Assert.Equal([(folder.File("AlvoTro Setup 2.0.0.exe"), "/S --force-run --simulated")], runs);
    }

    [Fact]
    public async Task AWrongSha512KeepsNothing()
    {
        using var folder = new TempFolder();
        // This hash differs from the download's, so the installer is refused.
        var (updates, runs, states) = Start(Latest(Convert.ToBase64String(new byte[64])), folder.Path);

        await updates.Check("https://updates.invalid/alvotro");

        Assert.Empty(states);
        Assert.Empty(Directory.GetFiles(folder.Path));
        // With nothing kept, Quit returns false and runs nothing.
        Assert.False(updates.Quit());
        Assert.Empty(runs);
    }
}
