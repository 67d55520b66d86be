/*
 * Builds a hardware fingerprint on Linux from three machine identifiers: the systemd/dbus machine
 * ID, the DMI product UUID and one line of /proc/cpuinfo. These are handed, in that fixed order,
 * to the inherited HashComponents. Each reader returns an empty string instead of throwing when
 * its source is missing, unreadable or holds a placeholder, so a fingerprint is still produced
 * from whatever sources remain. RunCommand supplies a dmidecode fallback for the UUID.
 * GetHardwareInfo combines the same readers with environment and distro details into a report
 * dictionary.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace LeanMcp.Licensing;

/// <summary>
/// Linux hardware fingerprint service implementation
/// </summary>
public class LinuxFingerprintService : FingerprintServiceBase
{
    private readonly ILogger<LinuxFingerprintService> _logger;

    public LinuxFingerprintService(ILogger<LinuxFingerprintService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Empty components stay in the list, so the array passed on always has three elements in the
    /// same positions; the debug count only reports how many were found.
    /// </summary>
    public override string GetFingerprint()
    {
        try
        {
            var components = new List<string>
            {
                GetMachineId(),
                GetProductUuid(),
                GetCpuInfo()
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
            // The readers catch their own errors, so this is reached when hashing or logging the
            // result fails; callers such as GetHardwareInfo receive the wrapped exception with the
            // cause attached.
            _logger.LogError(ex, "Failed to generate hardware fingerprint");
            throw new InvalidOperationException("Cannot generate hardware fingerprint", ex);
        }
    }

    /// <summary>
    /// Tries /etc/machine-id first and the dbus copy second; a missing or blank file falls through
    /// to the next source, and if both fail the result is an empty string.
    /// </summary>
    private string GetMachineId()
    {
        try
        {
            if (File.Exists("/etc/machine-id"))
            {
                var machineId = File.ReadAllText("/etc/machine-id").Trim();
                if (!string.IsNullOrEmpty(machineId))
                {
                    _logger.LogDebug("Machine ID: {Id}...", machineId[..8]);
                    return machineId;
                }
            }

            if (File.Exists("/var/lib/dbus/machine-id"))
            {
                var machineId = File.ReadAllText("/var/lib/dbus/machine-id").Trim();
                if (!string.IsNullOrEmpty(machineId))
                {
                    _logger.LogDebug("Machine ID (dbus): {Id}...", machineId[..8]);
                    return machineId;
                }
            }

            _logger.LogWarning("Machine ID not found");
            return "";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get Machine ID");
            return "";
        }
    }

    private string GetProductUuid()
    {
        try
        {
            if (File.Exists("/sys/class/dmi/id/product_uuid"))
            {
                var uuid = File.ReadAllText("/sys/class/dmi/id/product_uuid").Trim();
                // A blank value or the all-zero UUID counts as absent, so control moves on to the
                // dmidecode fallback below.
                if (!string.IsNullOrEmpty(uuid) && uuid != "00000000-0000-0000-0000-000000000000")
                {
                    _logger.LogDebug("Product UUID: {UUID}...", uuid[..8]);
                    return uuid;
                }
            }

            // Fallback: dmidecode
            var output = RunCommand("dmidecode", "-s system-uuid");
            if (!string.IsNullOrEmpty(output))
            {
                var uuid = output.Trim();
                // Only standard output is read, and text beginning with "Permission" is treated as
                // an error message rather than a UUID; that text, a blank result or the all-zero
                // UUID all yield an empty string.
                if (!string.IsNullOrEmpty(uuid) &&
                    !uuid.StartsWith("Permission") &&
                    uuid != "00000000-0000-0000-0000-000000000000")
                {
                    _logger.LogDebug("Product UUID (dmidecode): {UUID}...", uuid[..8]);
                    return uuid;
                }
            }

            _logger.LogWarning("Product UUID not available");
            return "";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get Product UUID");
            return "";
        }
    }

    /// <summary>
    /// Scans lines in file order and returns the value of whichever line starting with "Serial" or
    /// "model name" comes first, so on a multi-core machine only the first matching entry counts.
    /// </summary>
    private string GetCpuInfo()
    {
        try
        {
            if (File.Exists("/proc/cpuinfo"))
            {
                var lines = File.ReadAllLines("/proc/cpuinfo");
                foreach (var line in lines)
                {
                    if (line.StartsWith("Serial") || line.StartsWith("model name"))
                    {
                        // Only the text between the first and second colon is kept, so "model
                        // name\t: Example CPU" yields "Example CPU".
                        var parts = line.Split(':');
                        if (parts.Length > 1)
                        {
                            var info = parts[1].Trim();
                            _logger.LogDebug("CPU Info: {Info}...",
                                info.Length > 8 ? info[..8] : info);
                            return info;
                        }
                    }
                }
            }

            _logger.LogWarning("CPU info not found");
            return "";
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get CPU info");
            return "";
        }
    }

    /// <summary>
    /// Starts the program directly without a shell and returns its standard output, or an empty
    /// string if it cannot be started.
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
            // ReadToEnd returns once the program closes its output, and the result of the
            // five-second wait that follows is ignored, so the collected output is returned
            // whether or not the process has exited by then.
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
    /// Calls each reader directly and again through GetFingerprint. If GetFingerprint throws, the
    /// outer catch adds an "Error" entry, and the dictionary keeps MachineId, ProductUuid and
    /// CpuInfo but none of the later keys.
    /// </summary>
    public override Dictionary<string, string> GetHardwareInfo()
    {
        var info = new Dictionary<string, string>();
        try
        {
            info["MachineId"] = GetMachineId();
            info["ProductUuid"] = GetProductUuid();
            info["CpuInfo"] = GetCpuInfo();
            info["Fingerprint"] = GetFingerprint();
            info["MachineName"] = Environment.MachineName;
            info["UserName"] = Environment.UserName;
            info["OSVersion"] = Environment.OSVersion.ToString();
            info["ProcessorCount"] = Environment.ProcessorCount.ToString();
            info["Platform"] = "linux";

            // The distro lookup has its own empty catch, so an unreadable os-release only leaves
            // the Distro key out and adds no Error entry.
            try
            {
                // Get distro info
                if (File.Exists("/etc/os-release"))
                {
                    var lines = File.ReadAllLines("/etc/os-release");
                    foreach (var line in lines)
                    {
                        if (line.StartsWith("PRETTY_NAME="))
                        {
                            // Keeps the text between the first and second '=' and strips
                            // surrounding quotes, so PRETTY_NAME="Example Linux 1.0" gives Example
                            // Linux 1.0.
                            info["Distro"] = line.Split('=')[1].Trim('"');
                            break;
                        }
                    }
                }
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

    public override string GetPlatform() => "linux";
}
