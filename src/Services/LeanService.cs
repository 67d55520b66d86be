using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace LeanMcp.Services;

/// <summary>
/// Finds the Lean 4 toolchain: `lean` on PATH, checked once with `lean --version`.
/// </summary>
public class LeanService
{
    private readonly ILogger<LeanService> _logger;
    private readonly Lazy<bool> _isLeanAvailable;

    public LeanService(ILogger<LeanService> logger)
    {
        _logger = logger;
        _isLeanAvailable = new Lazy<bool>(CheckLean);
    }

    /// <summary>
    /// True when `lean --version` starts and exits 0.
    /// </summary>
    public bool IsLeanAvailable => _isLeanAvailable.Value;

    private bool CheckLean()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo
            {
                FileName = "lean",
                Arguments = "--version",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            if (process == null)
            {
                _logger.LogWarning("Lean could not be started");
                return false;
            }

            var version = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                _logger.LogWarning("lean --version exited with {ExitCode}", process.ExitCode);
                return false;
            }

            _logger.LogInformation("Lean found: {Version}", version);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("Lean is not available: {Error}", ex.Message);
            return false;
        }
    }
}
