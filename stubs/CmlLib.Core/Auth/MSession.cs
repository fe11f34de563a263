// Stand-in for the CmlLib.Core library (not served by the package registry): only what the launcher calls.
using System;
using System.Security.Cryptography;
using System.Text;

namespace CmlLib.Core.Auth;

public class MSession
{
    public string Username { get; init; } = "";
    public string UUID { get; init; } = "";
    public string AccessToken { get; init; } = "";

    public static MSession CreateOfflineSession(string username)
    {
        // Offline players get a name-based (version 3) UUID of "OfflinePlayer:<name>".
        byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes("OfflinePlayer:" + username));
        hash[6] = (byte)((hash[6] & 0x0f) | 0x30);
        hash[8] = (byte)((hash[8] & 0x3f) | 0x80);
        string uuid = Convert.ToHexString(hash).ToLowerInvariant();
        return new MSession { Username = username, UUID = uuid, AccessToken = uuid };
    }
}
