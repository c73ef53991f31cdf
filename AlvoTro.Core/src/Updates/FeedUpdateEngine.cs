using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace AlvoTro.Core.Updates;

/// <summary>Keeps the program up to date from the feed the installer is built with.</summary>
public sealed partial class FeedUpdateEngine : IUpdateEngine
{
    readonly HttpClient client;
    readonly string current;
    readonly string folder;
    readonly Action<string, string> run;
    string? installer;
    string? version;

    /// <summary>Installs without a window, as an update must, leaving the program closed.</summary>
    public const string Silent = "/S";
    /// <summary>Installs without a window, then runs the program.</summary>
    public const string SilentThenRun = "/S --force-run";

    public FeedUpdateEngine(HttpClient http, string current, string folder, Action<string, string> run)
    {
        client = http;
        this.current = current;
        this.folder = folder;
        this.run = run;
        RestartArguments = "";
    }
    public string RestartArguments { get; set; }

    /// <summary>Raised with the version each installer arrives as.</summary>
    public event Action<string>? Downloaded;

    /// <summary>Looks at the feed, and downloads and checks a newer installer when it offers one.</summary>
    public async Task CheckAsync(string feed, CancellationToken cancel = default)
    {
        // The trailing slash makes relative paths resolve inside the feed folder rather than
        // replacing its last segment.
        Uri root = new(feed.EndsWith('/') ? feed : feed + "/");
        UpdateFeed? latest = UpdateFeed.Parse(await client.GetStringAsync(new Uri(root, "latest.yml"), cancel));

        // Nothing to download: what is in hand is current, or has come in already.
        if (latest is null || latest.Version == version || !AppVersion.IsNewer(latest.Version, current)) return;

        Uri file = new(root, latest.Path);
        // Only the file name of the path is kept, and it must match the installer pattern, so the
        // feed cannot direct a write outside the folder.
        string name = Uri.UnescapeDataString(file.Segments[^1]);
        if (!InstallerName().IsMatch(name)) throw new InvalidDataException(name + " is not an installer");

        Directory.CreateDirectory(folder);
        string target = Path.Combine(folder, name);
        string partial = target + ".part";
        try
        {
            using (SHA512 sha = SHA512.Create())
            {
                // The file is written to a .part name and moved only once its SHA-512 matches the
                // feed, so a partial or mismatched download never sits under the installer's name.
                await using (FileStream output = File.Create(partial))
                await using (CryptoStream hashed = new(output, sha, CryptoStreamMode.Write))
                await using (Stream body = await client.GetStreamAsync(file, cancel))
                {
                    await body.CopyToAsync(hashed, cancel);
                }
                // The hash is known only after the CryptoStream is disposed at the end of the
                // block above, which writes its final block.
                if (Convert.ToBase64String(sha.Hash!) != latest.Sha512) throw new InvalidDataException(name + " is not the file the feed names");
                File.Move(partial, target, overwrite: true);
            }
        }
        finally
        {
            // After a successful move the .part file no longer exists, so this only removes what a
            // failed or cancelled download left.
            File.Delete(partial);
        }

        // Any other installers left behind by refused updates are taken out with it.
        foreach (string other in Directory.EnumerateFiles(folder, "*.exe"))
        {
            if (other != target) File.Delete(other);
        }

        installer = target;
        version = latest.Version;
        Downloaded?.Invoke(latest.Version);
    }

    /// <summary>Starts the installer in hand.</summary>
    public void Install(bool relaunch)
    {
        // The restart arguments are appended only when relaunching, and trailing space is trimmed
        // when they are empty.
        if (installer != null) run(installer, relaunch ? (SilentThenRun + " " + RestartArguments).TrimEnd() : Silent);
    }
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._ -]{0,120}\.exe$")]
    private static partial Regex InstallerName();
}
