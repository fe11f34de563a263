// Stand-in for the CmlLib.Core library (not served by the package registry): only what the launcher calls.
// Minecraft and Mojang's servers are a host that is not rebuilt here, so InstallAsync downloads nothing:
// it reports the libraries that the version JSON lists. BuildProcessAsync builds, and does not start, a java process.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CmlLib.Core.Installers;
using CmlLib.Core.ProcessBuilder;
using CmlLib.Core.Version;

namespace CmlLib.Core;

public class MinecraftLauncher
{
    private readonly MinecraftPath _path;

    public MinecraftLauncher(MinecraftPath path)
    {
        _path = path;
    }

    public event EventHandler<InstallerProgressChangedEventArgs>? FileProgressChanged;
    public event EventHandler<ByteProgressChangedEventArgs>? ByteProgressChanged;

    public Task InstallAsync(string version)
    {
        return Task.Run(() =>
        {
            // With no local version JSON the task ends without any event; CmlLib.Core would
            // instead look the version up in Mojang's version manifest and download it.
            if (!File.Exists(_path.GetVersionJsonPath(version))) return;
            var libraries = VersionJson.Load(_path, version).Libraries;
            long totalBytes = libraries.Sum(library => library.Size);
            long progressedBytes = 0;
            for (int i = 0; i < libraries.Count; i++)
            {
                bool present = File.Exists(Path.Combine(_path.Library, libraries[i].Path));
                FileProgressChanged?.Invoke(this, new InstallerProgressChangedEventArgs
                {
                    Name = libraries[i].Name,
                    EventType = present ? InstallerEventType.Done : InstallerEventType.Missing,
                    ProgressedTasks = i + 1,
                    TotalTasks = libraries.Count
                });
                progressedBytes += libraries[i].Size;
                if (totalBytes > 0)
                    ByteProgressChanged?.Invoke(this, new ByteProgressChangedEventArgs { ProgressedBytes = progressedBytes, TotalBytes = totalBytes });
            }
        });
    }

    public Task<Process> BuildProcessAsync(string version, MLaunchOption option)
    {
        var json = VersionJson.Load(_path, version);
        var session = option.Session ?? throw new ArgumentException("MLaunchOption.Session is required.", nameof(option));
        string classpath = string.Join(Path.PathSeparator,
            json.Libraries.Select(library => Path.Combine(_path.Library, library.Path)).Distinct()
                .Append(Path.Combine(_path.Versions, json.Jar, json.Jar + ".jar")));
        var arguments = new List<string>();
        if (option.MaximumRamMb > 0) arguments.Add("-Xmx" + option.MaximumRamMb + "M");
        // Only these fixed arguments are passed; the game and JVM argument lists in the version
        // JSON, which CmlLib.Core applies, are never read here.
        arguments.AddRange(new[]
        {
            "-cp", classpath, json.MainClass,
            "--username", session.Username, "--uuid", session.UUID, "--accessToken", session.AccessToken,
            "--version", version, "--gameDir", _path.BasePath
        });

        var process = new Process();
        // Whatever java is found on the PATH is used, unlike CmlLib.Core, which can use a
        // configured Java path or a Java runtime it installs.
        process.StartInfo = new ProcessStartInfo
        {
            FileName = "java",
            Arguments = string.Join(" ", arguments.Select(Quote)),
            WorkingDirectory = _path.BasePath,
            UseShellExecute = false
        };
        return Task.FromResult(process);
    }

    private static string Quote(string argument)
    {
        return argument.Length > 0 && !argument.Any(c => char.IsWhiteSpace(c) || c == '"')
            ? argument
            : "\"" + argument.Replace("\"", "\\\"") + "\"";
    }
}
