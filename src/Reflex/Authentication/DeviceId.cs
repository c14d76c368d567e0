using System.Security.Cryptography;
using System.Text;

namespace Reflex.Authentication;

/// <summary>This machine and user, as the server and the tokens know them.</summary>
public static class DeviceId
{
    /// <summary>The SHA-256 hex of the machine name and the user name: stable across runs.</summary>
    public static string Get() =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName + "\\" + Environment.UserName)));
}
