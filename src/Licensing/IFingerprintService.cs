namespace LeanMcp.Licensing;

/// <summary>
/// Interface for fingerprint generation and machine identification.
/// </summary>
public interface IFingerprintService
{
    /// <summary>
    /// Gets the fingerprint for the current machine.
    /// </summary>
    /// <returns>A unique fingerprint string.</returns>
    string GetFingerprint();

    /// <summary>
    /// Gets the hardware information dictionary for the current machine.
    /// </summary>
    /// <returns>Dictionary of hardware identifiers.</returns>
    Dictionary<string, string> GetHardwareInfo();

    /// <summary>
    /// Gets the platform identifier.
    /// </summary>
    /// <returns>Platform identifier string.</returns>
    string GetPlatform();
}
