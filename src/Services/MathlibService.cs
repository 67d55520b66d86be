/*
 * Finds, creates and remembers a Lean project that depends on Mathlib, and type-checks Lean
 * snippets inside it by running the lake command-line tool as a child process. CheckStatusAsync
 * probes for lake, a Mathlib cache folder and Mathlib lakefiles under fixed search roots, and
 * picks an active project when none is set. SetActiveProject and CreateMathlibProjectAsync set the
 * active project directly. The chosen path is kept in _activeProjectPath, which the public methods
 * read or write, and it is mirrored to a JSON file that the constructor reads once and each change
 * rewrites. RunWithMathlibAsync writes the snippet to a temporary .lean file in the active project
 * and runs `lake env lean` on it. Every child process is started by RunCommandAsync, which turns
 * the exit code and captured output into a success flag and text.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace LeanMcp.Services;

/// <summary>
/// Service for managing Mathlib4 installation and detection.
/// Helps users set up Mathlib for advanced mathematical proofs.
/// </summary>
public class MathlibService
{
    // Persistent config stored in LocalApplicationData (survives MCP restarts)
    // Using LocalApplicationData to avoid OneDrive/network sync issues
    private static readonly string ConfigFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BrareVia", "LeanMcp", "config.json");

    private readonly ILogger<MathlibService> _logger;
    private readonly LeanService _leanService;

    // Cached Mathlib status
    private MathlibStatus? _cachedStatus;
    /// <summary>
    /// The one piece of mutable state the public methods share. It is null until it is restored
    /// from the config file, auto-selected by CheckStatusAsync, or set by SetActiveProject or
    /// CreateMathlibProjectAsync, and each of those paths also saves it.
    /// </summary>
    private string? _activeProjectPath;

    // Mathlib operations (cache download, first-time compilation) are slow
    // Default to 2 minutes, but allow override via environment variable
    private readonly TimeSpan _mathlibTimeout;
    /// <summary>
    /// Used when MATHLIB_TIMEOUT_SECONDS is unset or not an integer. The timeout applies only to
    /// calls that pass useMathlibTimeout, which here is just the `lake env lean` run.
    /// </summary>
    private const int DefaultTimeoutSeconds = 120;

    /// <summary>
    /// The timeout is read first and the saved project is restored last, so a later
    /// CheckStatusAsync sees a restored path and skips auto-selection.
    /// </summary>
    public MathlibService(ILogger<MathlibService> logger, LeanService leanService)
    {
        _logger = logger;
        _leanService = leanService;

        // Allow configuration via environment variable (e.g., in Claude Desktop config)
        var timeoutSeconds = int.TryParse(
            Environment.GetEnvironmentVariable("MATHLIB_TIMEOUT_SECONDS"),
            out var parsed) ? parsed : DefaultTimeoutSeconds;
        // For example, MATHLIB_TIMEOUT_SECONDS=300 gives five minutes, while an unset or
        // non-numeric value such as "abc" falls back to 120 seconds.
        _mathlibTimeout = TimeSpan.FromSeconds(timeoutSeconds);
        _logger.LogInformation("Mathlib timeout set to {Seconds} seconds", timeoutSeconds);

        // Load persisted config on startup
        LoadPersistedConfig();
    }
    
    /// <summary>
    /// Check if Mathlib is properly installed and configured.
    /// </summary>
    public async Task<MathlibStatus> CheckStatusAsync(CancellationToken ct = default)
    {
        // The Lean flag comes from LeanService as it is, while Lake is probed again on every call
        // by running `lake --version`.
        var leanInstalled = _leanService.IsLeanAvailable;
        var lakeInstalled = await CheckLakeAsync(ct);
        
        // Check for Mathlib cache
        var (cacheExists, cachePath, cacheSizeMB) = CheckMathlibCache();
        
        // Check for existing Mathlib projects
        var existingProjects = await FindMathlibProjectsAsync(ct);
        
        // Auto-select first project if none set but projects exist
        if (_activeProjectPath == null && existingProjects.Count > 0)
        {
            // Well-known dependency libraries are ranked after other projects
            var libraryNames = new[] { "mathlib", "batteries", "aesop", "std4", "proofwidgets", "qq", "importgraph" };

            // Prefer other projects first, then by shortest path (closest to root)
            _activeProjectPath = existingProjects
                .OrderBy(p => libraryNames.Any(lib =>
                    Path.GetFileName(p).Equals(lib, StringComparison.OrdinalIgnoreCase)) ? 1 : 0)
                .ThenBy(p => p.Length)
                .First();
            // Ordering example: of `D:\lean\mathlib` and `D:\lean\work\proofs`, the second wins
            // because library folder names rank 1 and all others rank 0; path length only breaks
            // ties within a rank. The choice is saved at once so it survives a restart.
            SavePersistedConfig();
            _logger.LogInformation("Auto-selected Mathlib project: {Path}", _activeProjectPath);
        }
        
        // Selection happens before the snapshot, so ActiveProject reflects it. A path set earlier
        // is kept even when the new scan does not list it.
        _cachedStatus = new MathlibStatus(
            LeanInstalled: leanInstalled,
            LakeInstalled: lakeInstalled,
            MathlibCacheExists: cacheExists,
            MathlibCachePath: cachePath,
            MathlibCacheSizeMB: cacheSizeMB,
            ExistingProjects: existingProjects,
            ActiveProject: _activeProjectPath);
        
        return _cachedStatus;
    }
    
    /// <summary>
    /// Get user-friendly status message.
    /// </summary>
    public async Task<string> GetStatusMessageAsync(CancellationToken ct = default)
    {
        var status = await CheckStatusAsync(ct);

        // Lean is checked before Lake so that a missing toolchain gets the install guide rather
        // than the Lake message. Either case returns without listing projects.
        if (!status.LeanInstalled)
        {
            return """
                
                ❌ **Lean 4 is not installed**
                
                Before using Mathlib, you need to install Lean 4:
                
                **Windows (PowerShell):**
                ```powershell
                irm https://raw.githubusercontent.com/leanprover/elan/master/elan-init.ps1 | iex
                ```
                
                **macOS/Linux:**
                ```bash
                curl -sSf https://raw.githubusercontent.com/leanprover/elan/master/elan-init.sh | sh
                ```
                
                After installation, restart your terminal and try again.
                
                """;
        }

        if (!status.LakeInstalled)
        {
            return """
                
                ❌ **Lake (Lean build tool) is not available**
                
                Lake should be installed with Lean. Try reinstalling elan:
                ```powershell
                elan self update
                elan install leanprover/lean4:stable
                ```
                
                """;
        }

        var sb = new StringBuilder();
        sb.AppendLine("## Mathlib Status\n");
        sb.AppendLine($"✅ **Lean 4**: Installed");
        sb.AppendLine($"✅ **Lake**: Available");

        if (status.MathlibCacheExists)
        {
            // N0 adds the current culture's group separators, so a 2048 MB cache shows as 2,048 in
            // en-US.
            sb.AppendLine($"✅ **Mathlib Cache**: Found ({status.MathlibCacheSizeMB:N0} MB at `{status.MathlibCachePath}`)");
        }
        else
        {
            sb.AppendLine($"⚠️ **Mathlib Cache**: Not found (will download ~3GB on first project build)");
        }

        sb.AppendLine();

        if (status.ExistingProjects.Count > 0)
        {
            sb.AppendLine("### Existing Mathlib Projects Found:\n");
            // At most five projects are shown. With eight projects the list has five entries plus
            // "... and 3 more".
            foreach (var project in status.ExistingProjects.Take(5))
            {
                var name = Path.GetFileName(project);
                sb.AppendLine($"- `{project}` ({name})");
            }
            if (status.ExistingProjects.Count > 5)
            {
                sb.AppendLine($"- ... and {status.ExistingProjects.Count - 5} more");
            }
            sb.AppendLine();
            sb.AppendLine("💡 **To use an existing project**, tell me which one and I'll set it as active.");
        }
        else
        {
            sb.AppendLine("### No Mathlib Projects Found\n");
            sb.AppendLine("To use Mathlib, I need to create a Lake project for you.\n");
            sb.AppendLine("💡 **Tip**: Use `action='guide'` to learn what Mathlib offers, or `action='setup'` to install it.");
        }

        if (status.ActiveProject != null)
        {
            sb.AppendLine();
            sb.AppendLine($"### ✅ Active Project: `{status.ActiveProject}`");
            sb.AppendLine("Mathlib imports will use this project context.");
            sb.AppendLine("\n*Ready for proofs with real numbers, analysis, and advanced tactics.*");
        }
        else if (status.ExistingProjects.Count == 0)
        {
            // No active project and no projects found - add guidance marker
            sb.AppendLine();
            // ActiveProject is null only when the scan found nothing, because CheckStatusAsync
            // selects a project otherwise. The MATHLIB_AVAILABLE line is a fixed, searchable
            // marker for that case.
            sb.AppendLine("---");
            sb.AppendLine("**MATHLIB_AVAILABLE**: `false`");
            sb.AppendLine("**HINT**: Use `action='guide'` to learn about Mathlib, or `action='setup'` to install it.");
        }

        return sb.ToString();
    }
    
    /// <summary>
    /// Create a new Mathlib project.
    /// </summary>
    public async Task<(bool Success, string Message)> CreateMathlibProjectAsync(
        string projectPath, 
        string? projectName = null, 
        CancellationToken ct = default)
    {
        // Only Lean is checked here. A missing lake shows up as a failed `lake new` result.
        if (!_leanService.IsLeanAvailable)
        {
            return (false, "Lean is not installed. Please install Lean 4 first.");
        }
        
        // A trailing separator would leave the name empty and make the project folder its own parent.
        projectPath = Path.TrimEndingDirectorySeparator(projectPath);
        // Example: `D:\LeanProjects\MyMath\` is trimmed to `D:\LeanProjects\MyMath`, giving the
        // name MyMath and the parent D:\LeanProjects. The fallback name applies only when
        // GetFileName returns null.
        projectName ??= Path.GetFileName(projectPath) ?? "MathProject";
        
        // Ensure parent directory exists
        var parentDir = Path.GetDirectoryName(projectPath);
        // Directory creation and the emptiness check run before the try block, so an IO exception
        // from them reaches the caller instead of becoming a failure tuple.
        if (!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir))
        {
            Directory.CreateDirectory(parentDir);
        }
        
        // Check if directory already exists
        if (Directory.Exists(projectPath))
        {
            var files = Directory.GetFileSystemEntries(projectPath);
            // An existing empty folder passes. Only a folder that holds any file or subfolder
            // stops creation.
            if (files.Length > 0)
            {
                return (false, $"Directory `{projectPath}` already exists and is not empty.");
            }
        }
        
        try
        {
            _logger.LogInformation("Creating Mathlib project at {Path}", projectPath);
            
            // Run lake new with math template
            var (success, output) = await RunLakeAsync(
                new[] { "new", projectName, "math" }, 
                parentDir ?? ".", 
                ct);
            
            // A nonzero exit from `lake new`, which runs in the parent folder, stops here with
            // lake's combined stdout and stderr in the message, and nothing is saved.
            if (!success)
            {
                return (false, $"Failed to create project: {output}");
            }
            
            // The created path might differ from what we expected
            var actualPath = Path.Combine(parentDir ?? ".", projectName);
            
            // Download Mathlib cache
            _logger.LogInformation("Downloading Mathlib cache (this may take a while)...");
            // The cache download runs in the new project without the Mathlib timeout, so only the
            // caller's token can stop it. Its failure is reported in the text but does not fail
            // the creation.
            var (cacheSuccess, cacheOutput) = await RunLakeAsync(
                new[] { "exe", "cache", "get" }, 
                actualPath, 
                ct);
            
            var sb = new StringBuilder();
            // actualPath is parent\projectName. With an explicit projectName that differs from the
            // last segment of projectPath, this is not projectPath itself.
            sb.AppendLine($"✅ **Mathlib project created at `{actualPath}`**\n");
            
            if (cacheSuccess)
            {
                sb.AppendLine("✅ Mathlib cache downloaded successfully");
            }
            else
            {
                sb.AppendLine("⚠️ Cache download had issues. You may need to run manually:");
                sb.AppendLine($"   ```cd \"{actualPath}\" && lake exe cache get```");
            }
            
            sb.AppendLine();
            sb.AppendLine("### Next Steps:");
            sb.AppendLine("1. I've set this as the active project");
            sb.AppendLine("2. You can now use `lean_mathlib` tool with Mathlib imports");
            sb.AppendLine("3. Create `.lean` files in the project to write proofs");
            sb.AppendLine();
            sb.AppendLine("💾 *Project remembered for future sessions.*");
            
            // Set as active project
            _activeProjectPath = actualPath;
            // The project becomes active only after `lake new` has succeeded, even when the cache
            // step failed, and it is saved for later sessions.
            SavePersistedConfig();
            
            return (true, sb.ToString());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create Mathlib project");
            // Any exception thrown inside the try is logged as an error and becomes a failure
            // tuple carrying its message.
            return (false, $"Error creating project: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Set an existing project as the active Mathlib project.
    /// </summary>
    public (bool Success, string Message) SetActiveProject(string projectPath)
    {
        // Only a directory holding lakefile.lean or lakefile.toml is required. Unlike the scan,
        // the lakefile's text is not checked for Mathlib.
        if (!Directory.Exists(projectPath))
        {
            return (false, $"Directory `{projectPath}` does not exist.");
        }

        // Check for Lake project files (lakefile.lean or lakefile.toml)
        var lakefileLean = Path.Combine(projectPath, "lakefile.lean");
        var lakefileToml = Path.Combine(projectPath, "lakefile.toml");

        if (!File.Exists(lakefileLean) && !File.Exists(lakefileToml))
        {
            return (false, $"No Lake project found at `{projectPath}` (missing lakefile.lean or lakefile.toml)");
        }
        
        _activeProjectPath = projectPath;
        _logger.LogInformation("Set active Mathlib project to {Path}", projectPath);
        // Saved right away so the choice outlives a restart. The constructor re-checks the same
        // two conditions when loading it.
        SavePersistedConfig();

        return (true, $"✅ Active project set to `{projectPath}`\n\nYou can now use `lean_mathlib` with this project's Mathlib installation.\n\n💾 *Project remembered for future sessions.*");
    }
    
    /// <summary>
    /// Get the current active Mathlib project path.
    /// </summary>
    public string? GetActiveProjectPath() => _activeProjectPath;
    
    /// <summary>
    /// Run Lean code using the Mathlib project context.
    /// </summary>
    public async Task<LeanResult> RunWithMathlibAsync(
        string code, 
        string[]? imports = null,
        CancellationToken ct = default)
    {
        // Ensure we have an active project (auto-detects on first call)
        if (_activeProjectPath == null)
        {
            // This can still leave the path null when the scan finds no Mathlib lakefile, which
            // the next check turns into a guidance error.
            await CheckStatusAsync(ct); // This auto-selects the first project
        }
        
        if (_activeProjectPath == null)
        {
            return LeanResult.Error(@"No active Mathlib project set.

To use Mathlib, I need a Lake project with Mathlib. You can:

1. **Create a new project**: Tell me where to create it
   Example: ""Create a Mathlib project in D:\LeanProjects\MyMath""

2. **Use an existing project**: Tell me which project to use
   Example: ""Use the Mathlib project at D:\ExistingProject""

Use the `lean_mathlib` tool with action='status' to see your current setup.");
        }
        
        // Prepend Mathlib imports if needed
        var allImports = imports?.Length > 0 
            ? string.Join("\n", imports.Select(i => $"import {i}"))
            : "import Mathlib.Tactic";
        
        // Example: imports ["Mathlib.Data.Real.Basic", "Mathlib.Tactic"] give two import lines,
        // and null or an empty array gives only `import Mathlib.Tactic`. Lean requires imports at
        // the top of a file, so the user code follows after a blank line.
        var fullCode = $"{allImports}\n\n{code}";
        
        // Write to temp file in the project directory
        var tempFile = Path.Combine(_activeProjectPath, $"_mcp_temp_{Guid.NewGuid():N}.lean");

        try
        {
            // The file sits in the project root so that RunLakeEnvLeanAsync, which uses the file's
            // folder as its working directory, runs lake inside this project. The GUID in the name
            // (32 hex digits with format N) keeps concurrent calls from colliding.
            await File.WriteAllTextAsync(tempFile, fullCode, ct);

            // Run via lake env lean for proper toolchain
            return await RunLakeEnvLeanAsync(tempFile, ct);
        }
        finally
        {
            // Cleanup temp file
            if (File.Exists(tempFile))
            {
                // Deletion runs even after a failed write or a cancellation. A failure to delete
                // is ignored so it cannot replace the Lean result.
                try { File.Delete(tempFile); } catch { }
            }
        }
    }
    
    // ============================================================
    // Private Helpers
    // ============================================================
    
    private async Task<bool> CheckLakeAsync(CancellationToken ct)
    {
        try
        {
            // Uses the current directory and no Mathlib timeout. When lake is not on PATH,
            // Process.Start throws, and RunCommandAsync turns that into false.
            var (success, _) = await RunCommandAsync("lake", new[] { "--version" }, ".", ct);
            return success;
        }
        catch
        {
            return false;
        }
    }
    
    /// <summary>
    /// Returns the first of three fixed folders under the user profile, in list order, whose total
    /// file size exceeds 100 MB. Smaller or unreadable folders are skipped, and when none matches
    /// the result is false with both values null.
    /// </summary>
    private (bool Exists, string? Path, long? SizeMB) CheckMathlibCache()
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        
        // Common cache locations
        var cachePaths = new[]
        {
            Path.Combine(userProfile, ".cache", "mathlib"),
            Path.Combine(userProfile, ".mathlib"),
            Path.Combine(userProfile, ".elan", "toolchains", "leanprover-lean4-v4.25.2", "lib", "lean4", "library"),
        };

        foreach (var path in cachePaths)
        {
            if (Directory.Exists(path))
            {
                try
                {
                    var size = GetDirectorySizeMB(path);
                    // Sizes are whole megabytes from GetDirectorySizeMB, so a folder of 100.9 MB
                    // counts as 100 and is still rejected by the strict comparison.
                    if (size > 100) // Mathlib cache is typically > 1GB
                    {
                        return (true, path, size);
                    }
                }
                catch { }
            }
        }
        
        return (false, null, null);
    }
    
    /// <summary>
    /// Scans each existing root recursively for lakefiles and returns, in discovery order, the
    /// folders whose lakefile mentions mathlib in any casing. The roots overlap because C:\Users
    /// holds the user-profile folders, so the Contains check below stops one path from being listed
    /// twice, as it also does for a folder with both lakefile kinds.
    /// </summary>
    private async Task<List<string>> FindMathlibProjectsAsync(CancellationToken ct)
    {
        var projects = new List<string>();
        
        // Common project locations
        var searchPaths = new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "lean"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Lean"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "projects"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Projects"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "Lean"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "source", "repos"),
            "D:\\",
            "C:\\Users"
        };
        
        foreach (var root in searchPaths)
        {
            if (!Directory.Exists(root)) continue;
            
            try
            {
                // Find lakefile.lean or lakefile.toml in all subdirectories. Folders that cannot be
                // read are skipped, so they do not cost the rest of the root; hidden ones are searched.
                var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = 0 };
                // Both GetFiles calls search the whole tree before Take applies. The limit caps
                // the lakefiles examined per root at 50, with lakefile.lean hits first, and
                // skipped dependency lakefiles still count toward it.
                var lakeFiles = Directory.GetFiles(root, "lakefile.lean", options)
                    .Concat(Directory.GetFiles(root, "lakefile.toml", options))
                    .Take(50); // Limit results
                
                foreach (var lakeFile in lakeFiles)
                {
                    var projectDir = Path.GetDirectoryName(lakeFile);
                    // After this null check, anything inside a `.lake/packages` folder, written
                    // with either separator, is skipped, because Mathlib and its dependencies keep
                    // their own lakefiles there.
                    if (projectDir == null) continue;
                    
                    // Skip .lake/packages - these are dependencies, not project roots
                    if (projectDir.Contains($".lake{Path.DirectorySeparatorChar}packages") ||
                        projectDir.Contains(".lake/packages"))
                        continue;

                    // Check if it's a Mathlib project
                    var content = await File.ReadAllTextAsync(lakeFile, ct);
                    // The text test is a plain substring search, so any mention of mathlib, such
                    // as a require line or a comment, marks the folder as a Mathlib project.
                    if (content.Contains("mathlib", StringComparison.OrdinalIgnoreCase) ||
                        content.Contains("Mathlib", StringComparison.Ordinal))
                    {
                        if (!projects.Contains(projectDir))
                        {
                            projects.Add(projectDir);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An error in one root, such as an unreadable lakefile, ends the scan of that root
                // only and is logged at Debug level. Projects already added from that root stay in
                // the list.
                _logger.LogDebug("Error searching {Root}: {Error}", root, ex.Message);
            }
        }
        
        return projects;
    }

    private async Task<(bool Success, string Output)> RunLakeAsync(
        string[] arguments,
        string workingDir,
        CancellationToken ct)
    {
        // A thin wrapper that never sets the Mathlib timeout, so `lake new` and `lake exe cache
        // get` run until they finish or the caller cancels.
        return await RunCommandAsync("lake", arguments, workingDir, ct);
    }
    
    private async Task<LeanResult> RunLakeEnvLeanAsync(
        string filePath, 
        CancellationToken ct)
    {
        // The working directory is the temp file's folder, which is the active project root, so
        // `lake env` sets up that project's package search path.
        var workingDir = Path.GetDirectoryName(filePath) ?? ".";
        
        var (success, output) = await RunCommandAsync(
            "lake", 
            new[] { "env", "lean", filePath }, 
            workingDir, 
            ct, 
            useMathlibTimeout: true);
        
        // Example: a proof that checks with no messages gives exit 0 and empty output, which is
        // replaced by a fixed success text. Any output, including warnings or #eval results, is
        // passed on, and a nonzero exit becomes an error carrying lake's text.
        if (success && string.IsNullOrWhiteSpace(output))
        {
            return LeanResult.Success("Code type-checked successfully (no output)");
        }
        
        return success 
            ? LeanResult.Success(output) 
            : LeanResult.Error(output);
    }
    
    /// <summary>
    /// Runs one executable with stdout and stderr captured, and treats exit code 0 as success,
    /// returning the combined, trimmed text. Start failures, caller cancellation and other errors
    /// all come back as (false, message). Only the Mathlib timeout gets the long guidance text.
    /// </summary>
    private async Task<(bool Success, string Output)> RunCommandAsync(
        string command,
        string[] arguments,
        string workingDir,
        CancellationToken ct,
        bool useMathlibTimeout = false)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = command,
                WorkingDirectory = workingDir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            foreach (var argument in arguments)
            {
                // Each argument is added separately so the runtime quotes it, which keeps paths
                // with spaces intact.
                psi.ArgumentList.Add(argument);
            }
            
            using var process = Process.Start(psi);
            if (process == null)
            {
                return (false, $"Failed to start {command}");
            }
            
            // Use Mathlib timeout for operations that compile imports (cache build, first-time proofs)
            using var timeoutCts = useMathlibTimeout 
                ? new CancellationTokenSource(_mathlibTimeout)
                : new CancellationTokenSource();
            // Without useMathlibTimeout the timeout source is never cancelled, so only the
            // caller's token can stop the child.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
            
            try
            {
                // Both streams are read before either is awaited, because a child that fills one
                // pipe while the other is being drained would block and never exit.
                var outputTask = process.StandardOutput.ReadToEndAsync(linkedCts.Token);
                var errorTask = process.StandardError.ReadToEndAsync(linkedCts.Token);
                var output = await outputTask;
                var error = await errorTask;
                
                await process.WaitForExitAsync(linkedCts.Token);
                
                // stderr is appended after stdout only when it has visible text. For example,
                // stdout "ok\n" with an empty stderr gives "ok".
                var combinedOutput = string.IsNullOrWhiteSpace(error) ? output : output + "\n" + error;
                return (process.ExitCode == 0, combinedOutput.Trim());
            }
            catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !ct.IsCancellationRequested)
            {
                // Mathlib operation timed out - provide helpful guidance
                try { process.Kill(entireProcessTree: true); } catch { }
                
                // The filter above catches only a cancellation that came from the timeout source.
                // The whole process tree is killed because `lake env lean` runs lean as a child of
                // lake.
                var guidance = $$"""
                    ⏱️ **Mathlib operation timed out after {{_mathlibTimeout.TotalSeconds}} seconds**
                    
                    This usually happens on the first run when Mathlib needs to compile imports.
                    
                    **Solutions:**
                    1. **Increase timeout**: Set environment variable `MATHLIB_TIMEOUT_SECONDS=300`
                    2. **Pre-warm the project**: Run `lake build` in the project directory first
                    3. **Use VS Code**: Open the project in VS Code with Lean extension (maintains warm cache)
                    
                    **To increase timeout in Claude Desktop config:**
                    ```json
                    "lean": {
                      "command": "...",
                      "env": {
                        "MATHLIB_TIMEOUT_SECONDS": "300"
                      }
                    }
                    ```
                    """;
                return (false, guidance);
            }
            catch (OperationCanceledException)
            {
                // The caller cancelled: the child is stopped as well, then the outer catch answers.
                try { process.Kill(entireProcessTree: true); } catch { }
                throw;
            }
        }
        catch (Exception ex)
        {
            // Catches start failures, such as a missing executable, and the rethrown caller
            // cancellation, so this method never throws to its callers.
            return (false, ex.Message);
        }
    }
    
    /// <summary>
    /// Sums the length of every file under the folder recursively and divides as integers, so
    /// 1,610,612,736 bytes give 1536 and anything under 1 MiB gives 0. An unreadable subfolder
    /// throws, and CheckMathlibCache swallows that.
    /// </summary>
    private static long GetDirectorySizeMB(string path)
    {
        var dirInfo = new DirectoryInfo(path);
        return dirInfo.EnumerateFiles("*", SearchOption.AllDirectories)
            .Sum(f => f.Length) / (1024 * 1024);
    }

    // ============================================================
    // Persistence Helpers
    // ============================================================

    private void LoadPersistedConfig()
    {
        // Runs once from the constructor. A missing file, malformed JSON, or a path that no longer
        // has its folder and lakefile leaves _activeProjectPath null, so CheckStatusAsync can
        // auto-select later.
        try
        {
            if (!File.Exists(ConfigFilePath))
            {
                _logger.LogDebug("No persisted config found at {Path}", ConfigFilePath);
                return;
            }

            var json = File.ReadAllText(ConfigFilePath);
            // Deserialize returns null for a JSON literal null, and the null-conditional check
            // below treats that like a missing path.
            var config = JsonSerializer.Deserialize<PersistedConfig>(json);

            if (config?.ActiveProjectPath != null)
            {
                // Validate the directory still exists
                if (Directory.Exists(config.ActiveProjectPath))
                {
                    // Also check for Lake project files
                    var lakefileLean = Path.Combine(config.ActiveProjectPath, "lakefile.lean");
                    var lakefileToml = Path.Combine(config.ActiveProjectPath, "lakefile.toml");

                    if (File.Exists(lakefileLean) || File.Exists(lakefileToml))
                    {
                        _activeProjectPath = config.ActiveProjectPath;
                        _logger.LogInformation("Restored active Mathlib project from config: {Path}", _activeProjectPath);
                    }
                    else
                    {
                        _logger.LogWarning("Persisted project {Path} no longer has a lakefile, ignoring", config.ActiveProjectPath);
                    }
                }
                else
                {
                    _logger.LogWarning("Persisted project path {Path} no longer exists", config.ActiveProjectPath);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load persisted config from {Path}", ConfigFilePath);
        }
    }

    /// <summary>
    /// Rewrites the whole file each time. Failures are logged and swallowed, so setting a project
    /// still succeeds but then lasts only for this process.
    /// </summary>
    private void SavePersistedConfig()
    {
        try
        {
            // Ensure directory exists
            var configDir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(configDir) && !Directory.Exists(configDir))
            {
                Directory.CreateDirectory(configDir);
            }

            var config = new PersistedConfig { ActiveProjectPath = _activeProjectPath };
            // Indented output gives a small, readable file with one ActiveProjectPath property.
            var json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(ConfigFilePath, json);
            _logger.LogDebug("Saved config to {Path}", ConfigFilePath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save config to {Path}", ConfigFilePath);
        }
    }

    // ============================================================
    // Data Types
    // ============================================================
    
    public record MathlibStatus(
        bool LeanInstalled,
        bool LakeInstalled,
        bool MathlibCacheExists,
        string? MathlibCachePath,
        long? MathlibCacheSizeMB,
        List<string> ExistingProjects,
        string? ActiveProject);

    /// <summary>
    /// A positional record with a default, so both the object initializer in SavePersistedConfig
    /// and System.Text.Json's constructor binding on load work.
    /// </summary>
    private record PersistedConfig(string? ActiveProjectPath = null);
}
