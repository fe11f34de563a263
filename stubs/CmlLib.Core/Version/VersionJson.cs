// Stand-in for the CmlLib.Core library (not served by the package registry): reads a version JSON
// from versions/<id>/<id>.json and the one it inherits from, where that JSON is there too.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace CmlLib.Core.Version;

public sealed record VersionLibrary(string Name, string Path, long Size);

public sealed class VersionJson
{
    public string MainClass { get; private set; } = "";
    public string Jar { get; private set; } = "";
    public List<VersionLibrary> Libraries { get; } = new();

    public static VersionJson Load(MinecraftPath path, string id)
    {
        var version = new VersionJson();
        var seen = new HashSet<string>();
        string? current = id;
        while (current != null && seen.Add(current))
        {
            string file = path.GetVersionJsonPath(current);
            if (!File.Exists(file))
            {
                if (current == id) throw new FileNotFoundException("Version JSON not found: " + file, file);
                break;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(file));
            var root = document.RootElement;
            version.Jar = root.TryGetProperty("jar", out var jar) ? jar.GetString() ?? current : current;
            if (version.MainClass == "" && root.TryGetProperty("mainClass", out var main))
                version.MainClass = main.GetString() ?? "";
            // Library rules are not checked, so every named entry is kept, unlike CmlLib.Core,
            // which drops libraries whose rules exclude the current OS.
            if (root.TryGetProperty("libraries", out var libraries) && libraries.ValueKind == JsonValueKind.Array)
                version.Libraries.AddRange(libraries.EnumerateArray().Select(ReadLibrary).OfType<VersionLibrary>());
            current = root.TryGetProperty("inheritsFrom", out var parent) ? parent.GetString() : null;
        }
        return version;
    }

    private static VersionLibrary? ReadLibrary(JsonElement library)
    {
        string? name = library.TryGetProperty("name", out var n) ? n.GetString() : null;
        if (string.IsNullOrWhiteSpace(name)) return null;
        long size = library.TryGetProperty("size", out var s) && s.TryGetInt64(out long direct) ? direct : 0;
        if (library.TryGetProperty("downloads", out var downloads) && downloads.TryGetProperty("artifact", out var artifact) &&
            artifact.TryGetProperty("size", out var artifactSize) && artifactSize.TryGetInt64(out long listed))
            size = listed;
        return new VersionLibrary(name, MavenPath(name), size);
    }

    // group:artifact:version[:classifier] -> group/as/dirs/artifact/version/artifact-version[-classifier].jar
    private static string MavenPath(string name)
    {
        string[] parts = name.Split(':');
        if (parts.Length < 3) return name;
        string file = parts[1] + "-" + parts[2] + (parts.Length > 3 ? "-" + parts[3] : "") + ".jar";
        return Path.Combine(parts[0].Replace('.', Path.DirectorySeparatorChar), parts[1], parts[2], file);
    }
}
