/*
 * Builds a Windows hardware fingerprint from the registry MachineGuid, the first processor's
 * ProcessorId and the baseboard serial number read through WMI, passed in that order to the
 * inherited HashComponents. Each reader turns a missing key, an empty WMI result, a placeholder
 * value or an exception into an empty string, so GetFingerprint throws only when hashing or
 * logging fails. GetHardwareInfo reports the same values together with the fingerprint and
 * environment details. The class is marked Windows-only because the registry and System.Management
 * APIs it uses exist only there.
 */
using System.Management;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace LeanMcp.Licensing;

/// <summary>
/// Windows hardware fingerprint service implementation
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class WindowsFingerprintService : FingerprintServiceBase
{
    private readonly ILogger<WindowsFingerprintService> _logger;

    public WindowsFingerprintService(ILogger<WindowsFingerprintService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The list keeps empty entries, so the array passed on always has three elements in the same
    /// order.
    /// </summary>
    public override string GetFingerprint()
    {
        try
        {
            var components = new List<string>
            {
                GetMachineGuid(),
                GetCpuId(),
                GetMotherboardSerial()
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

    public override string GetPlatform() => "windows";

    private string GetMachineGuid()
    {
        try
        {
            // A missing key gives null, and the null-conditional chain turns that, or a missing
            // value, into an empty string.
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var machineGuid = key?.GetValue("MachineGuid")?.ToString() ?? "";

            if (string.IsNullOrEmpty(machineGuid))
            {
                _logger.LogWarning("MachineGuid not found in registry");
                return "";
            }

            _logger.LogDebug("Machine GUID: {Guid}...", machineGuid[..8]);
            return machineGuid;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get Machine GUID");
            return "";
        }
    }

    /// <summary>
    /// Only the first Win32_Processor row is read, so on a multi-socket machine the ID comes from
    /// whichever processor WMI lists first.
    /// </summary>
    private string GetCpuId()
    {
        try
        {
            using var mbs = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
            using var results = mbs.Get();

            var proc = results.Cast<ManagementObject>().FirstOrDefault();
            var cpuId = proc?["ProcessorId"]?.ToString() ?? "";

            if (string.IsNullOrEmpty(cpuId))
            {
                _logger.LogWarning("CPU ID not available");
                return "";
            }

            _logger.LogDebug("CPU ID: {CpuId}...", cpuId[..8]);
            return cpuId;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get CPU ID");
            return "";
        }
    }

    private string GetMotherboardSerial()
    {
        try
        {
            using var mbs = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard");
            using var results = mbs.Get();

            var board = results.Cast<ManagementObject>().FirstOrDefault();
            var serial = board?["SerialNumber"]?.ToString() ?? "";

            // A serial equal to "Base Board Serial Number" after trimming is treated as no serial,
            // the same as an empty one.
            if (string.IsNullOrEmpty(serial) || serial.Trim() == "Base Board Serial Number")
            {
                _logger.LogWarning("Motherboard serial not available or default value");
                return "";
            }

            _logger.LogDebug("Motherboard Serial: {Serial}...", serial[..4]);
            return serial;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get motherboard serial");
            return "";
        }
    }

    /// <summary>
    /// Adds no OS detail beyond the environment values; if GetFingerprint throws, the three reader
    /// entries remain and an "Error" entry is added.
    /// </summary>
    public override Dictionary<string, string> GetHardwareInfo()
    {
        var info = new Dictionary<string, string>();
        try
        {
            info["MachineGuid"] = GetMachineGuid();
            info["CpuId"] = GetCpuId();
            info["MotherboardSerial"] = GetMotherboardSerial();
            info["Fingerprint"] = GetFingerprint();
            info["MachineName"] = Environment.MachineName;
            info["UserName"] = Environment.UserName;
            info["OSVersion"] = Environment.OSVersion.ToString();
            info["ProcessorCount"] = Environment.ProcessorCount.ToString();
            // The report entry uses "Windows", while GetPlatform returns "windows".
            info["Platform"] = "Windows";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get hardware info");
            info["Error"] = ex.Message;
        }
        return info;
    }
}
