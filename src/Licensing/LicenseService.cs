/*
 * Obtains a license key, checks it with the licensing client against this machine's hardware
 * fingerprint, activates the machine when the server asks for that, and then revalidates it
 * periodically while the host runs. InitializeLicenseAsync finds the key through GetLicenseKey:
 * the environment variable first, then the registry on Windows or a file elsewhere. It passes key,
 * fingerprint and machine name to ValidateAndActivateAsync, which fills the diagnostic fields and
 * the _isLicenseValid flag exposed by the properties. ExecuteAsync, run by the host as a
 * background service, sends heartbeats only once that flag is set and key and fingerprint are
 * present, so InitializeLicenseAsync must succeed first.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace LeanMcp.Licensing;

/// <summary>
/// Background service that validates and maintains license
/// </summary>
public class LicenseService : BackgroundService
{
    private readonly KeygenClient _keygenClient;
    private readonly IFingerprintService _fingerprintService;
    private readonly ILogger<LicenseService> _logger;
    private readonly IHostApplicationLifetime _lifetime;

    /// <summary>
    /// These are set by InitializeLicenseAsync and read by ExecuteAsync; they stay null until
    /// initialization runs.
    /// </summary>
    private string? _licenseKey;
    private string? _fingerprint;
    private string? _machineId;
    /// <summary>
    /// Only ValidateAndActivateAsync sets this flag; the heartbeat loop reads it but never writes
    /// it.
    /// </summary>
    private bool _isLicenseValid;

    // Registry path for license key storage
    private const string RegistryKeyPath = @"SOFTWARE\Fabrikam Tools\Lean MCP Server";
    /// <summary>
    /// Value name read under HKEY_LOCAL_MACHINE at RegistryKeyPath by GetLicenseKeyFromRegistry.
    /// </summary>
    private const string LicenseKeyName = "LicenseKey";

    // License file location (alternative to registry)
    private const string LicenseFileName = ".lean-mcp-license";

    // License info from last validation
    private string? _licenseId;
    /// <summary>
    /// _licenseName is filled from the license's Status attribute, not from a name field.
    /// </summary>
    private string? _licenseName;
    private DateTime? _expiryDate;
    private string? _lastValidationCode;
    /// <summary>
    /// Stored in UTC; set on the first validation response and on each successful heartbeat.
    /// </summary>
    private DateTime? _lastHeartbeat;

    // Heartbeat interval (check every 24 hours to keep license active)
    private readonly TimeSpan _heartbeatInterval = TimeSpan.FromHours(24);

    public LicenseService(
        KeygenClient keygenClient,
        IFingerprintService fingerprintService,
        ILogger<LicenseService> logger,
        IHostApplicationLifetime lifetime)
    {
        _keygenClient = keygenClient;
        _fingerprintService = fingerprintService;
        _logger = logger;
        _lifetime = lifetime;

        _logger.LogInformation(
            "License service initialized. Heartbeat: {Heartbeat}h",
            _heartbeatInterval.TotalHours);
    }

    /// <summary>
    /// Check if license is currently valid
    /// </summary>
    public bool IsLicenseValid => _isLicenseValid;

    /// <summary>
    /// Get license key (for diagnostics)
    /// </summary>
    public string? LicenseKey => _licenseKey;

    /// <summary>
    /// Get license ID (for diagnostics)
    /// </summary>
    public string? LicenseId => _licenseId;

    /// <summary>
    /// Get license name/status (for diagnostics)
    /// </summary>
    public string? LicenseName => _licenseName;

    /// <summary>
    /// Get hardware fingerprint (for diagnostics)
    /// </summary>
    public string? Fingerprint => _fingerprint;

    /// <summary>
    /// Get machine ID (for diagnostics)
    /// </summary>
    public string? MachineId => _machineId;

    /// <summary>
    /// Get license expiry date (for diagnostics)
    /// </summary>
    public DateTime? ExpiryDate => _expiryDate;

    /// <summary>
    /// Get last validation code (for diagnostics)
    /// </summary>
    public string? LastValidationCode => _lastValidationCode;

    /// <summary>
    /// Get last heartbeat time (for diagnostics)
    /// </summary>
    public DateTime? LastHeartbeat => _lastHeartbeat;

    /// <summary>
    /// Initialize license - validate and activate if needed
    /// </summary>
    public async Task<bool> InitializeLicenseAsync()
    {
        try
        {
            _logger.LogInformation("Initializing license validation...");

            // Get hardware fingerprint
            _fingerprint = _fingerprintService.GetFingerprint();
            // Logs only an eight-character prefix of the fingerprint.
            _logger.LogInformation("Hardware fingerprint: {Fp}...", _fingerprint[..8]);

            // Get license key from environment, registry or file
            _licenseKey = GetLicenseKey();
            // A missing or empty key ends initialization with false before any network call,
            // leaving _isLicenseValid false.
            if (string.IsNullOrEmpty(_licenseKey))
            {
                _logger.LogError("No license key found. Please reinstall with a valid license key.");
                return false;
            }

            // Math.Min keeps the slice in range, so a 5-character key is logged whole and a
            // 20-character key shows its first 8 characters.
            _logger.LogInformation("Found license key: {Key}...", _licenseKey[..Math.Min(8, _licenseKey.Length)]);

            // Validate and activate
            return await ValidateAndActivateAsync(_licenseKey, _fingerprint, Environment.MachineName);
        }
        catch (Exception ex)
        {
            // Any exception, including one from fingerprinting, is logged and turned into false
            // instead of reaching the caller.
            _logger.LogError(ex, "License initialization failed");
            return false;
        }
    }

    /// <summary>
    /// Validate license and activate machine if needed
    /// </summary>
    private async Task<bool> ValidateAndActivateAsync(string licenseKey, string fingerprint, string machineName)
    {
        try
        {
            // Validate license
            var validation = await _keygenClient.ValidateLicenseAsync(licenseKey, fingerprint);

            // A null response or missing Meta counts as failure; the throw is caught at the end of
            // this method, which then returns false.
            if (validation?.Meta == null)
            {
                throw new LicenseException("Invalid license validation response");
            }

            // Store license info
            _lastValidationCode = validation.Meta.Code;
            // Recorded for every response that has Meta, so diagnostics show the latest code even
            // when validation fails.
            _lastHeartbeat = DateTime.UtcNow;

            // Store license details
            if (validation.Data != null)
            {
                _licenseId = validation.Data.Id;
                _licenseName = validation.Data.Attributes?.Status;
                _expiryDate = validation.Data.Attributes?.Expiry;
            }

            // Check if valid
            if (validation.Meta.Valid)
            {
                _logger.LogInformation("License validated successfully");
                _isLicenseValid = true;
                return true;
            }

            // Check if locked to another machine
            if (_keygenClient.IsLockedToAnotherMachine(validation.Meta.Code))
            {
                // Shortens values for the log: a 10-character key becomes its first 6 characters
                // plus "...", while a key of 6 or fewer characters is shown whole.
                var keyPreview = licenseKey.Length > 6
                    ? licenseKey[..6] + "..."
                    : licenseKey;
                var fpPrefix = fingerprint.Length > 8
                    ? fingerprint[..8]
                    : fingerprint;
                _logger.LogError(
                    "LICENSE LOCKED TO ANOTHER MACHINE. " +
                    "License {KeyPreview} is already activated on a different computer. " +
                    "This machine's fingerprint ({FpPrefix}...) does not match. " +
                    "RESOLUTION: Contact support to deactivate the old machine, or use a different license key for this computer.",
                    keyPreview, fpPrefix);
                _isLicenseValid = false;
                return false;
            }

            // Check if needs activation
            if (_keygenClient.NeedsActivation(validation.Meta.Code))
            {
                // Reached only when the code is not a locked-elsewhere code but does call for
                // activation; the license ID from the first validation is required to register the
                // machine.
                _logger.LogInformation(
                    "License needs machine activation (code: {Code})",
                    validation.Meta.Code);

                // Activate machine
                if (validation.Data?.Id == null)
                {
                    throw new LicenseException("License ID not returned in validation");
                }

                var activationResult = await _keygenClient.ActivateMachineAsync(
                    validation.Data.Id,
                    licenseKey,
                    fingerprint,
                    machineName);

                if (activationResult.Success)
                {
                    // The machine ID comes from the activation result; the revalidation below does
                    // not change it.
                    _machineId = activationResult.MachineId;

                    // Revalidate to confirm
                    var revalidation = await _keygenClient.ValidateLicenseAsync(
                        licenseKey,
                        fingerprint);

                    // A null response or null Meta compares unequal to true and falls through to
                    // the warning, which still returns true.
                    if (revalidation?.Meta?.Valid == true)
                    {
                        _logger.LogInformation("License revalidated after activation");
                        _isLicenseValid = true;
                        return true;
                    }

                    // Proceed if activation succeeded even if revalidation doesn't confirm
                    _logger.LogWarning(
                        "Revalidation after activation returned: {Code}",
                        revalidation?.Meta?.Code);
                    _isLicenseValid = true;
                    return true;
                }

                // Activation failed
                // Check if the machine is already activated
                var machineId = await _keygenClient.GetMachineIdAsync(
                    validation.Data.Id,
                    licenseKey,
                    fingerprint);

                // When activation failed but the server already has a machine for this
                // fingerprint, that machine's ID is adopted and the license counts as valid.
                if (!string.IsNullOrEmpty(machineId))
                {
                    _machineId = machineId;
                    _logger.LogInformation(
                        "Found existing machine activation: {MachineId}",
                        machineId);
                    _isLicenseValid = true;
                    return true;
                }

                // The logged error is the one from the activation attempt, not from the lookup.
                _logger.LogError(
                    "Machine activation failed: {Error}",
                    activationResult.Error);
                return false;
            }

            // Other validation failures
            var diagnosticMessage = validation.Meta.Code switch
            {
                "EXPIRED" => "License has expired. Please renew your subscription.",
                "SUSPENDED" => "License has been suspended. Please contact support.",
                "BANNED" => "License has been banned. Please contact support.",
                "OVERDUE" => "License payment is overdue. Please update your billing.",
                "NOT_FOUND" => "License key not recognized. Please verify the key is correct.",
                "HEARTBEAT_DEAD" => "Machine heartbeat lost. The server will attempt recovery.",
                "MACHINE_LIMIT_EXCEEDED" => "Maximum machines reached. Deactivate another machine first.",
                _ => $"License validation failed with code: {validation.Meta.Code}"
            };
            // Known codes map to fixed advice; any other code, for example "XYZ", produces
            // "License validation failed with code: XYZ".
            _logger.LogError(
                "License validation failed: {Diagnostic}",
                diagnosticMessage);

            return false;
        }
        catch (Exception ex)
        {
            // Covers errors thrown by the client calls as well as the LicenseException throws
            // above.
            _logger.LogError(ex, "License validation/activation failed");
            return false;
        }
    }

    /// <summary>
    /// Get license key from environment, registry or file
    /// </summary>
    private string? GetLicenseKey()
    {
        // First check environment variable (useful for containers/CI)
        var envKey = Environment.GetEnvironmentVariable("LEAN_MCP_LICENSE_KEY");
        // The environment variable takes precedence on every platform; an empty value is ignored
        // and the search continues.
        if (!string.IsNullOrEmpty(envKey))
        {
            _logger.LogDebug("License key found in environment variable");
            return envKey;
        }

        // On Windows only the registry is consulted; license files are not searched there.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return GetLicenseKeyFromRegistry();
        }

        return GetLicenseKeyFromFile();
    }

    /// <summary>
    /// Marks the method as Windows-only for the platform analyzer; GetLicenseKey calls it only
    /// after an OS check.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private string? GetLicenseKeyFromRegistry()
    {
        try
        {
            // A missing subkey or value yields null through the null-conditional chain.
            using var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath);
            return key?.GetValue(LicenseKeyName)?.ToString();
        }
        catch (Exception ex)
        {
            // Read errors are logged and treated as if no key were stored.
            _logger.LogWarning(ex, "Failed to read license key from registry");
            return null;
        }
    }

    /// <summary>
    /// Returns the first non-empty trimmed file content along the search list. On Linux with
    /// XDG_CONFIG_HOME unset, the order is ~/.config/lean-mcp, then the home directory, then the
    /// executable's folder.
    /// </summary>
    private string? GetLicenseKeyFromFile()
    {
        // Build search paths in priority order
        var paths = new List<string>();

        // 1. Platform config directory (XDG on Linux, Application Support on macOS)
        var configDir = GetConfigDirectory();
        // GetConfigDirectory returns null on platforms other than macOS and Linux, so there the
        // search covers only the profile and executable paths.
        if (!string.IsNullOrEmpty(configDir))
        {
            paths.Add(Path.Combine(configDir, LicenseFileName));
        }

        // 2. User profile directory (cross-platform fallback)
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrEmpty(userProfile))
        {
            paths.Add(Path.Combine(userProfile, LicenseFileName));
        }

        // 3. Next to executable
        var appDir = AppContext.BaseDirectory;
        // Added unconditionally, so the list always has at least one entry.
        paths.Add(Path.Combine(appDir, LicenseFileName));

        foreach (var licensePath in paths)
        {
            try
            {
                // A file that exists but holds only whitespace is skipped, and the next path is
                // tried.
                if (File.Exists(licensePath))
                {
                    var key = File.ReadAllText(licensePath).Trim();
                    if (!string.IsNullOrEmpty(key))
                    {
                        _logger.LogDebug(
                            "License key found at: {Location}",
                            licensePath);
                        return key;
                    }
                }
            }
            catch (Exception ex)
            {
                // A read error on one path is logged, and the search moves on to the next path.
                _logger.LogWarning(ex, "Failed to read license key from {Location}", licensePath);
            }
        }

        return null;
    }

    /// <summary>
    /// Get platform-appropriate config directory (XDG on Linux, Application Support on macOS)
    /// </summary>
    private string? GetConfigDirectory()
    {
        // macOS: ~/Library/Application Support/Lean MCP Server
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(home, "Library", "Application Support", "Lean MCP Server");
        }

        // Linux: XDG_CONFIG_HOME or ~/.config/lean-mcp
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            // An empty XDG_CONFIG_HOME is treated the same as an unset one.
            if (!string.IsNullOrEmpty(xdg))
            {
                return Path.Combine(xdg, "lean-mcp");
            }
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(home, ".config", "lean-mcp");
        }

        // Other platforms: no config directory
        return null;
    }

    /// <summary>
    /// Background service loop - performs periodic license heartbeat
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Wait for initialization
        await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);

        // The 30-second wait above sits outside the try, so a stop requested during it ends the
        // method through cancellation. Inside the loop, cancellation is caught and breaks out.
        while (!stoppingToken.IsCancellationRequested)
        {
            // While the license is invalid or uninitialized, the network call is skipped, but the
            // loop still waits a full interval before checking again.
            try
            {
                // Check and maintain license periodically
                if (_isLicenseValid && !string.IsNullOrEmpty(_licenseKey) && !string.IsNullOrEmpty(_fingerprint))
                {
                    _logger.LogDebug("Performing license heartbeat...");

                    var revalidation = await _keygenClient.ValidateLicenseAsync(
                        _licenseKey,
                        _fingerprint);

                    // A successful heartbeat updates both time and code; a failed one records only
                    // the code and leaves _lastHeartbeat and _isLicenseValid unchanged.
                    if (revalidation?.Meta?.Valid == true)
                    {
                        _logger.LogDebug("Heartbeat successful - license valid");
                        _lastHeartbeat = DateTime.UtcNow;
                        _lastValidationCode = revalidation.Meta.Code;
                    }
                    else
                    {
                        _logger.LogWarning(
                            "Heartbeat failed - license may be invalid: {Code}",
                            revalidation?.Meta?.Code);
                        _lastValidationCode = revalidation?.Meta?.Code;
                    }
                }

                // Wait until next heartbeat interval
                await Task.Delay(_heartbeatInterval, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break; // Shutdown requested
            }
            catch (Exception ex)
            {
                // Any other error waits five minutes instead of 24 hours before the next attempt.
                // A cancellation during this delay is thrown from inside a catch block, so it
                // propagates out of ExecuteAsync.
                _logger.LogWarning(
                    ex,
                    "Heartbeat check failed - will retry");

                // Wait before retrying on error
                await Task.Delay(TimeSpan.FromMinutes(5), stoppingToken);
            }
        }
    }
}
