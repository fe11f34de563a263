// Stand-in for the CmlLib.Core library (not served by the package registry): only what the launcher calls.
using CmlLib.Core.Auth;

namespace CmlLib.Core.ProcessBuilder;

public class MLaunchOption
{
    public MSession? Session { get; set; }
    public int MaximumRamMb { get; set; }
}
