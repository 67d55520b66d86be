using System.Security.Cryptography;
using System.Text;

namespace LeanMcp.Licensing;

/// <summary>
/// Base of the platform fingerprint services: each platform supplies its own components and the
/// base hashes them into one fingerprint.
/// </summary>
public abstract class FingerprintServiceBase : IFingerprintService
{
    public abstract string GetFingerprint();

    public abstract Dictionary<string, string> GetHardwareInfo();

    public abstract string GetPlatform();

    /// <summary>
    /// SHA-256 over the components in their order, as lowercase hex. The components are joined
    /// with a separator, so an empty one keeps its place.
    /// </summary>
    protected static string HashComponents(string[] components)
    {
        var input = string.Join("|", components);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
    }
}
