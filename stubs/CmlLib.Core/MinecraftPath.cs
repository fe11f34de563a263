// Stand-in for the CmlLib.Core library (not served by the package registry): only what the launcher calls.
using System.IO;

namespace CmlLib.Core;

public class MinecraftPath
{
    public MinecraftPath(string basePath)
    {
        BasePath = Path.GetFullPath(basePath);
        Versions = Path.Combine(BasePath, "versions");
        Library = Path.Combine(BasePath, "libraries");
    }

    public string BasePath { get; }
    public string Versions { get; }
    public string Library { get; }

    public string GetVersionJsonPath(string id)
    {
        return Path.Combine(Versions, id, id + ".json");
    }
}
