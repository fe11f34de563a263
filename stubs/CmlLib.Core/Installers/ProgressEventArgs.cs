// Stand-in for the CmlLib.Core library (not served by the package registry): only what the launcher calls.
using System;

namespace CmlLib.Core.Installers;

public enum InstallerEventType
{
    Missing,
    Done
}

public class InstallerProgressChangedEventArgs : EventArgs
{
    public string Name { get; init; } = "";
    public InstallerEventType EventType { get; init; }
    public int ProgressedTasks { get; init; }
    public int TotalTasks { get; init; }
}

public class ByteProgressChangedEventArgs : EventArgs
{
    public long ProgressedBytes { get; init; }
    public long TotalBytes { get; init; }
}
