/*
 * Declares the constants, shared HTTP clients, JSON settings and data shapes that the window's
 * other partial files rely on. These cover service endpoints, the expected game version, the Cef
 * package's limits and required files, and request and response types for login, token checks,
 * launcher checks, client manifests and log events. ReadWindowsDetails builds an OS description
 * from the registry, falling back to runtime values, and runs once behind a Lazy. Wire types map
 * snake_case names through JsonPropertyName, while the unattributed state classes serialize under
 * their own property names with the shared JsonOptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using CmlLib.Core;
using CmlLib.Core.Auth;
using CmlLib.Core.Installers;
using CmlLib.Core.ProcessBuilder;
using Microsoft.Win32;

namespace QuaneTro;

public partial class MainWindow : Window
{
    private const string LauncherVersion = "1.0.0";
    private const string MinecraftVersion = "1.21.5";
    private const string ServerIp = "play.ember-realm.example";
    private const string LoginUrl = "https://ember-realm.example/forum/game-auth/login.php";
    private const string RegisterUrl = "https://ember-realm.example/forum/game-auth/register.php";
    private const string CheckTokenUrl = "https://ember-realm.example/forum/game-auth/check-token.php";
    private const string LauncherLogUrl = "https://ember-realm.example/forum/game-auth/launcher-log.php";
    private const string FabricProfileUrl = "https://meta.fabricmc.net/v2/versions/loader/1.21.5/0.18.5/profile/json";
    private const string AnticheatWebhookUrl = "https://discord.com/api/webhooks/DISCORD_WEBHOOK_ID/DISCORD_WEBHOOK_TOKEN";

    private const string CefMirror = "https://ember-realm.example/launcher/mcef-windows_amd64.zip";
    private const string CefMirrorSha = "276b53c52491ef2795a275b46f070e8e27f253bc23a4a4a0be37935c626e4933";
    private const string CefRelativeFolder = "mcef-libraries/8f1fdc2352f949aafdb2295e26f0b47709d4cd72/windows_amd64";
    /// <summary>
    /// Byte counts: 512 × 1024 × 1024 = 536,870,912 for the download and 1024 × 1024 × 1024 =
    /// 1,073,741,824 for extraction; the L suffix keeps the multiplication in long.
    /// </summary>
    private const long CefDownloadLimit = 512L * 1024 * 1024;
    private const long CefExtractLimit = 1024L * 1024 * 1024;

    /// <summary>
    /// Eight file names relative to the Cef folder; one sits in a subfolder and is written with a
    /// forward slash.
    /// </summary>
    private static readonly string[] CefRequired =
    {
        "d3dcompiler_47.dll", "libcef.dll", "jcef.dll", "jcef_helper.exe",
        "icudtl.dat", "resources.pak", "chrome_100_percent.pak", "locales/en-US.pak"
    };

    /// <summary>
    /// Lazy defers the registry read until Value is first used and then reuses the same
    /// WindowsDetails for the rest of the process.
    /// </summary>
    private static readonly Lazy<WindowsDetails> DetectedWindows = new(ReadWindowsDetails);
    private static readonly HttpClient FabricHttp = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Each pair of clients passes the same timeouts and differs only in the final flag; the
    /// clients are static, so every window shares them.
    /// </summary>
    private static readonly HttpClient ApiHttp = CreateHttpClient(TimeSpan.FromSeconds(25), TimeSpan.FromSeconds(8), false);
    private static readonly HttpClient ApiHttpIpv4 = CreateHttpClient(TimeSpan.FromSeconds(25), TimeSpan.FromSeconds(8), true);
    /// <summary>
    /// The infinite overall timeout means HttpClient.Timeout never cuts off a long download, so
    /// only the second argument to CreateHttpClient and any token passed by the caller bound it.
    /// </summary>
    private static readonly HttpClient DownloadHttp = CreateHttpClient(Timeout.InfiniteTimeSpan, TimeSpan.FromSeconds(12), false);
    private static readonly HttpClient DownloadHttpIpv4 = CreateHttpClient(Timeout.InfiniteTimeSpan, TimeSpan.FromSeconds(12), true);
    private static readonly HttpClient TelemetryHttp = CreateHttpClient(TimeSpan.FromSeconds(6), TimeSpan.FromSeconds(4), false);

    /// <summary>
    /// Reads match property names regardless of case, and writes omit null properties. No naming
    /// policy is set, so unattributed classes such as CefLocalState keep PascalCase names like
    /// "Package".
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private static readonly Random PickaxeSoundRandom = new();
    private static readonly TimeSpan LauncherCheckReuseWindow = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan DiscordProgressRpcInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// Forward-slash relative paths; each file is listed both under config/ and at the root.
    /// </summary>
    private static readonly string[] WEALTH_OPERATOR_ONLY_EXACT_PATHS =
    {
        "config/axiom.json", "config/.axiom.json.backup", "config/imgui.ini",
        "config/translations.zip", "config/ias.json",
        "axiom.json", ".axiom.json.backup", "imgui.ini", "translations.zip", "ias.json"
    };
    private static readonly string[] WEALTH_OPERATOR_ONLY_DIRECTORIES =
    {
        "config/axiom", "config/ias"
    };

    /// <summary>
    /// Проверяет, есть ли хотя бы один файл, принадлежащий группе
    /// опциональных возможностей <paramref name="group"/>.
    /// </summary>
    private static bool ManifestHasOptionalFeature(IEnumerable<ClientFileInfo> manifest, string group, Func<string, bool>? predicate = null)
    {
        // Any short-circuits, so the predicate runs only for entries whose group matches and gets
        // the normalized path with a null Path turned into "". An empty manifest returns false,
        // and a null predicate accepts every entry in the group.
        return manifest.Any(f =>
            OptionalFeatureForPath(f.Path) == group &&
            (predicate == null || predicate(NormalizeManifestPath(f.Path ?? ""))));
    }

    private sealed record WindowsDetails(
        string Name,
        int Major,
        int Minor,
        int Build,
        int Revision,
        string Edition,
        string Release,
        bool Server,
        System.Runtime.InteropServices.Architecture Architecture)
    {
        public string Description
        {
            get
            {
                // Replace collapses the double space left by one empty field, e.g. Name "Windows
                // 11", Edition "", Release "23H2", build 22631.2861 gives "Windows 11 23H2 (build
                // 22631.2861, X64)".
                return $"{Name} {Edition} {Release} (build {Build}.{Revision}, {Architecture})"
                    .Replace("  ", " ");
            }
        }
    }

    /// <summary>
    /// Starts from Environment.OSVersion and overrides each field only when the registry holds a
    /// value of the expected type, so a missing key or value leaves the runtime number in place.
    /// </summary>
    private static WindowsDetails ReadWindowsDetails()
    {
        var version = Environment.OSVersion.Version;
        string name = "Windows", edition = "", release = "";
        // Version.Revision is -1 when no revision was set, so Math.Max clamps it to 0.
        int major = version.Major, minor = version.Minor, build = version.Build, revision = Math.Max(0, version.Revision);
        bool server = false;
        // The empty catch swallows any registry failure, and the method still returns the values
        // gathered before the exception.
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            if (key != null)
            {
                name = key.GetValue("ProductName") as string ?? name;
                edition = key.GetValue("EditionID") as string ?? "";
                // DisplayVersion is tried first and ReleaseId second; if neither is a string,
                // release stays empty.
                release = key.GetValue("DisplayVersion") as string ?? key.GetValue("ReleaseId") as string ?? "";
                if (key.GetValue("CurrentMajorVersionNumber") is int keyMajor) major = keyMajor;
                if (key.GetValue("CurrentMinorVersionNumber") is int keyMinor) minor = keyMinor;
                // CurrentBuildNumber is read as a string and parsed, while the numeric values are
                // matched as int and skipped if they hold another type.
                if (int.TryParse(key.GetValue("CurrentBuildNumber") as string, out int keyBuild)) build = keyBuild;
                if (key.GetValue("UBR") is int ubr) revision = ubr;
                server = string.Equals(key.GetValue("InstallationType") as string, "Server", StringComparison.OrdinalIgnoreCase);
            }
        }
        catch
        {
        }
        // The registry product name can still say "Windows 10" on build 22000 or later, so
        // "Windows 10 Pro" with build 22631 becomes "Windows 11 Pro"; lower builds keep their
        // name.
        if (major == 10 && build >= 22000) name = name.Replace("Windows 10", "Windows 11");
        return new WindowsDetails(name, major, minor, build, revision, edition, release, server,
            System.Runtime.InteropServices.RuntimeInformation.OSArchitecture);
    }

    private sealed class CefLocalState
    {
        /// <summary>
        /// Defaults to the expected package hash, so a new state matches the current mirror until
        /// another value is loaded.
        /// </summary>
        public string Package { get; set; } = CefMirrorSha;
        public Dictionary<string, CefFileStamp> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// JsonIgnore keeps Dirty out of the saved JSON, so it always reads back as false.
        /// </summary>
        [JsonIgnore] public bool Dirty { get; set; }
        public bool SystemD3d { get; set; }
    }

    private sealed class CefFileStamp
    {
        public long Size { get; set; }
        public long WriteTicks { get; set; }
        public string Sha256 { get; set; } = "";
    }

    private sealed class OptionalClientChoices
    {
        public bool DistantHorizons { get; set; }
        public bool ViewmodelChanger { get; set; }
        public bool FreshAnimations { get; set; }
    }

    /// <summary>
    /// Fields absent from the response keep their defaults: false for Ok and ForceUpdate, null for
    /// strings and lists, and 0 for numbers.
    /// </summary>
    private sealed class LauncherCheckResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
        [JsonPropertyName("min_launcher_version")] public string? MinLauncherVersion { get; set; }
        [JsonPropertyName("latest_launcher_version")] public string? LatestLauncherVersion { get; set; }
        [JsonPropertyName("force_update")] public bool ForceUpdate { get; set; }
        [JsonPropertyName("launcher_update")] public LauncherUpdateInfo? LauncherUpdate { get; set; }
        [JsonPropertyName("client_files")] public List<ClientFileInfo>? ClientFiles { get; set; }
    }

    private sealed class LauncherUpdateInfo
    {
        [JsonPropertyName("url")] public string? Url { get; set; }
        [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
        [JsonPropertyName("policy")] public string? Policy { get; set; }
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("modified_at")] public long ModifiedAt { get; set; }
    }

    private sealed class ClientFileInfo
    {
        [JsonPropertyName("path")] public string? Path { get; set; }
        [JsonPropertyName("url")] public string? Url { get; set; }
        [JsonPropertyName("size")] public long Size { get; set; }
        [JsonPropertyName("modified_at")] public long ModifiedAt { get; set; }
        [JsonPropertyName("sha256")] public string? Sha256 { get; set; }
        [JsonPropertyName("policy")] public string? Policy { get; set; }
    }

    /// <summary>
    /// Its non-nullable strings default to "" rather than null, unlike the nullable fields of
    /// ClientFileInfo.
    /// </summary>
    private sealed class ClientFileState
    {
        public long Size { get; set; }
        public long ModifiedAt { get; set; }
        public string Sha256 { get; set; } = "";
        public string Policy { get; set; } = "";
    }

    private sealed class LoginRequest
    {
        [JsonPropertyName("username")] public string Username { get; set; } = "";
        [JsonPropertyName("password")] public string Password { get; set; } = "";
    }

    private sealed class LoginResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
        [JsonPropertyName("token")] public string? Token { get; set; }
        [JsonPropertyName("game_username")] public string? GameUsername { get; set; }
        [JsonPropertyName("game_gender")] public string? GameGender { get; set; }
        [JsonPropertyName("expires_at")] public long ExpiresAt { get; set; }
    }

    private sealed class CheckTokenRequest
    {
        [JsonPropertyName("token")] public string Token { get; set; } = "";
        [JsonPropertyName("username")] public string Username { get; set; } = "";
    }

    private sealed class CheckTokenResponse
    {
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("message")] public string? Message { get; set; }
        [JsonPropertyName("game_username")] public string? GameUsername { get; set; }
        [JsonPropertyName("expires_at")] public long ExpiresAt { get; set; }
        [JsonPropertyName("is_operator")] public bool IsOperator { get; set; }
    }

    /// <summary>
    /// Without JsonPropertyName, these properties serialize under their C# names through
    /// JsonOptions.
    /// </summary>
    private sealed class SavedAccount
    {
        public string GameUsername { get; set; } = "";
        public string Token { get; set; } = "";
        public string ProtectedPassword { get; set; } = "";
        public long ExpiresAt { get; set; }
        public long SavedAt { get; set; }
    }

    private sealed class LauncherLogRequest
    {
        [JsonPropertyName("event")] public string Event { get; set; } = "";
        [JsonPropertyName("title")] public string Title { get; set; } = "";
        [JsonPropertyName("color")] public int Color { get; set; }
        [JsonPropertyName("attempt_username")] public string AttemptUsername { get; set; } = "";
        [JsonPropertyName("game_username")] public string GameUsername { get; set; } = "";
        [JsonPropertyName("launcher_version")] public string LauncherVersion { get; set; } = "";
        [JsonPropertyName("machine_name")] public string MachineName { get; set; } = "";
        [JsonPropertyName("windows_user")] public string WindowsUser { get; set; } = "";
        [JsonPropertyName("os_version")] public string OsVersion { get; set; } = "";
        [JsonPropertyName("minecraft_dir")] public string MinecraftDir { get; set; } = "";
        /// <summary>
        /// Serialized as a JSON object whose keys are the dictionary keys; it starts empty rather
        /// than null.
        /// </summary>
        [JsonPropertyName("fields")] public Dictionary<string, string> Fields { get; set; } = new();
    }

    private sealed record LoginResult(
        bool Success,
        string Message,
        string Username,
        string Token,
        string Gender,
        long ExpiresAt)
    {
        /// <summary>
        /// Null arguments are coalesced to "" so a success result never holds null strings.
        /// </summary>
        public static LoginResult CreateSuccess(string username, string token, string gender, long expiresAt)
            => new(true, "Вход выполнен.", username ?? "", token ?? "", gender ?? "", expiresAt);

        /// <summary>
        /// A failure carries only the message; every other string is empty and ExpiresAt is 0.
        /// </summary>
        public static LoginResult Fail(string message)
            => new(false, message, "", "", "", 0);
    }

    private sealed partial class DiscordIpcClient
    {
        private readonly string _applicationId;
        /// <summary>
        /// Captured once in Unix seconds at construction, so it stays the same for the life of the
        /// client.
        /// </summary>
        private readonly long _startTime;
        /// <summary>
        /// With an initial and maximum count of one, the semaphore lets only one holder in at a
        /// time.
        /// </summary>
        private readonly SemaphoreSlim _gate = new(1, 1);
        private NamedPipeClientStream? _stream;
        /// <summary>
        /// DateTimeOffset.MinValue is earlier than any real time, so a comparison against the
        /// current time passes until a later value is stored.
        /// </summary>
        private DateTimeOffset _nextRetryAt = DateTimeOffset.MinValue;
        private string _lastDetails = "";
        private string _lastState = "";

        public DiscordIpcClient(string applicationId)
        {
            _applicationId = applicationId;
            _startTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }
    }
}
