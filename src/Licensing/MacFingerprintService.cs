/*
 * Builds a macOS hardware fingerprint from the platform UUID reported by ioreg, the serial number
 * from system_profiler and the model from sysctl, passed in that order to the inherited
 * HashComponents. Every value comes from running an external tool through RunCommand and scanning
 * its text output. A tool that fails yields an empty string, which each reader turns into an empty
 * component rather than an error. GetHardwareInfo gathers the same values, the fingerprint,
 * environment details and the sw_vers product version into a report dictionary.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace LeanMcp.Licensing;

/// <summary>
/// macOS hardware fingerprint service implementation
/// </summary>
public class MacFingerprintService : FingerprintServiceBase
{
    private readonly ILogger<MacFingerprintService> _logger;

    public MacFingerprintService(ILogger<MacFingerprintService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Empty components stay in the three-element array, and the readers swallow their own errors,
    /// so the wrapped InvalidOperationException reflects a failure in hashing or logging.
    /// </summary>
    public override string GetFingerprint()
    {
        try
        {
            var components = new List<string>
            {
                GetHardwareUUID(),
                GetSerialNumber(),
                GetMachineModel()
            };

            _logger.LogDebug("Fingerprint components: {Count} items",
                components.Count(c => !string.IsNullOrEmpty(c)));

            var fingerprint = HashComponents(components.ToArray());
            _logger.LogInformation("Generated hardware fingerprint: {Fingerprint}...",
                fingerprint[..8]);
            return fingerprint;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to generate hardware fingerprint");
            throw new InvalidOperationException("Cannot generate hardware fingerprint", ex);
        }
    }

    /// <summary>
    /// Finds the line containing IOPlatformUUID, splits at '=' and trims spaces and then quotes, so
    /// "IOPlatformUUID" = "ABC-123" yields ABC-123. A failed command returns an empty string, which
    /// splits to one empty line and ends in the not-found path.
    /// </summary>
    private string GetHardwareUUID()
    {
        try
        {
            var output = RunCommand("ioreg", "-rd1 -c IOPlatformExpertDevice");
            var lines = output.Split('\n');

            foreach (var line in lines)
            {
                if (line.Contains("IOPlatformUUID"))
                {
                    var parts = line.Split('=');
                    if (parts.Length > 1)
                    {
                        var uuid = parts[1].Trim().Trim('"');
                        _logger.LogDebug("Hardware UUID: {UUID}...", uuid[..8]);
                        return uuid;
                    }
                }
            }

            _logger.LogWarning("Hardware UUID not found");
            return "";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get Hardware UUID");
            return "";
        }
    }

    /// <summary>
    /// Uses the first line containing "Serial Number" and keeps the text between the first and
    /// second colon, so "Serial Number (system): X1Y2" gives X1Y2.
    /// </summary>
    private string GetSerialNumber()
    {
        try
        {
            var output = RunCommand("system_profiler", "SPHardwareDataType");
            var lines = output.Split('\n');

            foreach (var line in lines)
            {
                if (line.Contains("Serial Number"))
                {
                    var parts = line.Split(':');
                    if (parts.Length > 1)
                    {
                        var serial = parts[1].Trim();
                        _logger.LogDebug("Serial Number: {Serial}...", serial[..4]);
                        return serial;
                    }
                }
            }

            _logger.LogWarning("Serial Number not found");
            return "";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get Serial Number");
            return "";
        }
    }

    private string GetMachineModel()
    {
        try
        {
            // With -n, sysctl prints only the value, so the trimmed output is the model string
            // itself; an empty result from a failed command counts as not found.
            var model = RunCommand("sysctl", "-n hw.model").Trim();
            if (!string.IsNullOrEmpty(model))
            {
                _logger.LogDebug("Machine Model: {Model}", model);
                return model;
            }

            _logger.LogWarning("Machine model not found");
            return "";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get machine model");
            return "";
        }
    }

    /// <summary>
    /// Runs the tool without a shell and reads standard output to the end before the five-second
    /// wait, whose result is ignored; any failure to start becomes an empty string.
    /// </summary>
    private string RunCommand(string command, string arguments)
    {
        try
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = command,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            process.Start();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit(5000);
            return output;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Command failed: {Command} {Args}", command, arguments);
            return "";
        }
    }

    /// <summary>
    /// If GetFingerprint throws, the outer catch records "Error" and keeps the three reader entries
    /// already stored, so the caller gets a partial report instead of an exception.
    /// </summary>
    public override Dictionary<string, string> GetHardwareInfo()
    {
        var info = new Dictionary<string, string>();
        try
        {
            info["HardwareUUID"] = GetHardwareUUID();
            info["SerialNumber"] = GetSerialNumber();
            info["MachineModel"] = GetMachineModel();
            info["Fingerprint"] = GetFingerprint();
            info["MachineName"] = Environment.MachineName;
            info["UserName"] = Environment.UserName;
            info["OSVersion"] = Environment.OSVersion.ToString();
            info["ProcessorCount"] = Environment.ProcessorCount.ToString();
            // The report uses "macOS" while GetPlatform returns "macos", so the two values do not
            // compare equal.
            info["Platform"] = "macOS";

            // RunCommand already returns an empty string on failure, so a missing sw_vers produces
            // an empty macOSVersion entry.
            try
            {
                // Get macOS version
                var versionOutput = RunCommand("sw_vers", "-productVersion");
                info["macOSVersion"] = versionOutput.Trim();
            }
            catch { }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get hardware info");
            info["Error"] = ex.Message;
        }
        return info;
    }

    public override string GetPlatform() => "macos";
}
