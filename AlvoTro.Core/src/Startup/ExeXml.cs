using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace AlvoTro.Core.Startup;

/// <summary>Where the sim keeps its list of programs to start, and how one gets added to that list.</summary>
/// <remarks>
/// The list is exe.xml in the sim's settings folder. The store build and the other build
/// each keep their own, so the application is registered in every folder that exists.
/// </remarks>
public static class ExeXml
{
    /// <summary>The display name of the entry; matching on it is what keeps an entry from repeating.</summary>
    public const string Name = "AlvoTro";

    /// <summary>What the sim passes to the program when it starts it.</summary>
    public const string CommandLine = "--tray --exit-with-sim";

    private const string Addon = "Launch.Addon";

    /// <summary>
    /// The folders whose exe.xml the startup entry belongs in: the store build's cache
    /// first, the other build's settings folder after. Only folders that exist are used.
    /// </summary>
    public static IEnumerable<string> Folders(string localAppData, string appData) =>
    [
        Path.Combine(localAppData, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache"),
        Path.Combine(appData, "Microsoft Flight Simulator 2024"),
    ];

    /// <summary>
    /// The list with the entry in it, replacing any entry a previous build left behind so
    /// that no two of them launch. Null when the list already holds exactly this entry.
    /// None of the sim's own entries are touched.
    /// </summary>
    public static string? Register(string? xml, string? exe)
    {
        var document = Read(xml);
        var entries = Entries(document).ToList();
        // The xml null test keeps a file that does not exist yet from counting as already
        // registered, so it gets written.
        if (entries.Count == 1
            && (string?)entries[0].Element("Path") == exe
            && (string?)entries[0].Element("CommandLine") == CommandLine
            && xml is not null)
            return null;
        // Every entry of ours is removed first, duplicates included, then one is added back.
        entries.ForEach(entry => entry.Remove());
        // Root is never null here, as Read returns only documents whose root is SimBase.Document.
        document.Root!.Add(new XElement(Addon,
            new XElement("Name", Name),
            new XElement("Disabled", "False"),
            new XElement("Path", exe),
            new XElement("CommandLine", CommandLine)));
        return Write(document);
    }

    /// <summary>
    /// The list with any entry of ours taken out, or null when there was none — which
    /// includes a list that does not exist, so nothing is created where nothing was.
    /// </summary>
    public static string? Unregister(string? xml)
    {
        // A missing list is not created just to leave it empty.
        if (xml is null)
            return null;
        var document = Read(xml);
        var entries = Entries(document).ToList();
        if (entries.Count == 0)
            return null;
        entries.ForEach(entry => entry.Remove());
        return Write(document);
    }

    /// <summary>Whether the list holds our entry — the answer the startup setting shows.</summary>
    public static bool IsRegistered(string? xml) => xml is not null && Entries(Read(xml)).Any();

    private static IEnumerable<XElement> Entries(XDocument document) =>
        document.Root!.Elements(Addon).Where(entry => (string?)entry.Element("Name") == Name);

    private static XDocument Read(string? xml)
    {
        // Empty or whitespace text starts a new list with the sim's usual header elements.
        if (string.IsNullOrWhiteSpace(xml))
            return new XDocument(
                new XDeclaration("1.0", "utf-8", null),
                new XElement("SimBase.Document", new XAttribute("Type", "Launch"),
                    new XAttribute("version", "1,0"),
                    new XElement("Descr", "Launch"),
                    new XElement("Filename", "EXE.xml"),
                    new XElement("Disabled", "False"),
                    new XElement("Launch.ManualLoad", "False")));
        try
        {
            var document = XDocument.Parse(xml);
            // A file whose root is not the sim's is not touched.
            if (document.Root?.Name == "SimBase.Document")
                return document;
        }
        catch (XmlException) { }
        // Reached both on malformed XML and on a foreign root; Apply lets this propagate, ending
        // the loop over folders.
        throw new InvalidDataException("exe.xml is not a file AlvoTro can read; it was left as it is");
    }

    private static string Write(XDocument document)
    {
        var options = new XmlWriterSettings
        {
            Indent = true,
            OmitXmlDeclaration = true,
        };
        var body = new StringBuilder();
        // Only the root is written, and the declaration is added by hand below, since a
        // StringBuilder writer would otherwise declare utf-16.
        using (var writer = XmlWriter.Create(body, options))
            document.Root!.WriteTo(writer);

        // The declaration names the encoding the file is saved in.
        return $"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n{body}\n";
    }

    /// <summary>Register the executable in the lists of the sim folders that are present, or take it out when it is null.</summary>
    /// <remarks>Returns the files it wrote, so the caller can say so.</remarks>
    public static IReadOnlyList<string> Apply(IEnumerable<string> folders, string? exe)
    {
        var touched = new List<string>();
        // Folders of a build that is not installed are skipped, so no sim settings folder is
        // created.
        foreach (var folder in folders.Where(Directory.Exists))
        {
            var file = Path.Combine(folder, "exe.xml");
            var existing = File.Exists(file) ? ReadFile(file) : null;
            var changed = exe is null ? Unregister(existing) : Register(existing, exe);
            if (changed is null)
                continue;
            // Kept once, the first time the file is about to be changed, so the list
            // can be put back as the simulator left it.
            var kept = file + ".before-alvotro";
            // A file that did not exist has nothing to keep, and an existing copy is never
            // overwritten, so it stays the oldest state.
            if (existing is not null && !File.Exists(kept))
                File.Copy(file, kept);
            // UTF-8 without a byte order mark, matching the declaration written in Write.
            File.WriteAllText(file, changed, new UTF8Encoding(false));
            touched.Add(file);
        }
        return touched;
    }

    private static string? ReadFile(string file)
    {
        // An empty or blank file has no root to load; its text goes to Read, which starts a new list.
        var text = File.ReadAllText(file);
        if (string.IsNullOrWhiteSpace(text))
            return text;
        // Lets the reader decode files saved in a legacy code page; registering again on each call
        // is harmless.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // DTDs are refused, so the file cannot pull in outside entities.
        using var reader = XmlReader.Create(file, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
        return XDocument.Load(reader).ToString();
    }
}
