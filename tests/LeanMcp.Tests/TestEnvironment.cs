using System.Net;
using System.Runtime.CompilerServices;
using System.Text.Json;
using LeanMcp.Licensing;
using LeanMcp.Services;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LeanMcp.Tests;

/// <summary>
/// Shared setup, done once before any test: the Lean and Lake stand-ins (stubs/bin) on PATH, HOME
/// and the config folders on a new temporary folder, no licence key, and a small Lake project
/// under HOME/lean that requires mathlib.
/// </summary>
internal static class TestEnvironment
{
    public static string Root { get; private set; } = "";

    public static string Project => Path.Combine(Root, "home", "lean", "demo");

    /// <summary>
    /// Removes the remembered active project, so that the next services start without one.
    /// </summary>
    public static void ForgetActiveProject() =>
        File.Delete(Path.Combine(Root, "data", "BrareVia", "LeanMcp", "config.json"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        var repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "stubs", "bin", "lean")))
        {
            repo = Path.GetDirectoryName(repo) ?? throw new InvalidOperationException("stubs/bin not found");
        }
        Root = Directory.CreateTempSubdirectory("lean-mcp-tests-").FullName;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(repo, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("LEAN_MCP_LICENSE_KEY", null);
        Directory.CreateDirectory(Path.Combine(Root, "data", "BrareVia", "LeanMcp"));

        Write("lakefile.lean", "import Lake\nopen Lake DSL\n\npackage demo\n\nrequire mathlib\n");
        Write(".lake/packages/mathlib/Mathlib/Tactic.lean", """
            theorem Nat.add_comm (n m : Nat) : n + m = m + n := by omega

            @[simp]
            theorem Nat.add_zero (n : Nat) : n + 0 = n := by omega

            theorem List.append_nil (l : List Nat) : l ++ [] = l := by simp
            """);
        Write("Helper.lean", "def helper_value := 2\n");
        Write("Extra.lean", "import Helper\n\ndef extra_value := helper_value + 3\n");
        Write("Main.lean", """
            import Mathlib.Tactic
            import Extra

            theorem t (n : Nat) : n + 0 = n := by
              sorry

            theorem swap (a b : Nat) : a + b = b + a := Nat.add_comm a b

            axiom my_choice (p : Prop) : p ∨ ¬p

            theorem em' (q : Prop) : q ∨ ¬q := my_choice q

            theorem app (xs : List Nat) : xs ++ [] = xs := by
              sorry
            """);
        Write("Broken.lean", "theorem bad (n : Nat) : n + 1 = n := by\n  omega\n");
    }

    public static string ProjectFile(string name) => Path.Combine(Project, name);

    private static void Write(string name, string content)
    {
        var path = ProjectFile(name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content + "\n");
    }

    /// <summary>
    /// The services joined as Program joins them, with a licence service that was never checked.
    /// </summary>
    public static LeanTools CreateTools() => CreateTools(CreateLicenseService(new FakeKeygenHandler()));

    public static LeanTools CreateTools(LicenseService licenseService)
    {
        var lean = new LeanService(NullLogger<LeanService>.Instance);
        var mathlib = new MathlibService(NullLogger<MathlibService>.Instance, lean);
        var files = new FileAnalysisService(NullLogger<FileAnalysisService>.Instance, mathlib, lean);
        return new LeanTools(licenseService, Fingerprint, mathlib, files);
    }

    /// <summary>
    /// Tools whose active project is the demo project.
    /// </summary>
    public static async Task<LeanTools> ToolsOnDemoAsync()
    {
        var tools = CreateTools();
        Assert.StartsWith("✅", await tools.DispatchMathlibAsync("use", Params(new { path = Project })));
        return tools;
    }

    /// <summary>
    /// Tools on the demo project whose every Lean run times out: a time limit of 0 seconds.
    /// </summary>
    public static async Task<LeanTools> ToolsTimingOutAsync()
    {
        Environment.SetEnvironmentVariable("LEAN_ANALYSIS_TIMEOUT_SECONDS", "0");
        try { return await ToolsOnDemoAsync(); }
        finally { Environment.SetEnvironmentVariable("LEAN_ANALYSIS_TIMEOUT_SECONDS", null); }
    }

    /// <summary>
    /// Lean code that keeps the Lean stand-in busy for some seconds.
    /// </summary>
    public static string SlowCode { get; } = string.Concat(Enumerable.Range(0, 8000)
        .Select(i => $"theorem s{i} (a b : Nat) : a * b = b * a := by ring\n"));

    /// <summary>
    /// True while a process runs whose command line holds the text.
    /// </summary>
    public static bool IsRunning(string commandLineText) => Directory.GetDirectories("/proc").Any(process =>
    {
        try { return File.ReadAllText(Path.Combine(process, "cmdline")).Contains(commandLineText); }
        catch (IOException) { return false; }
    });

    /// <summary>
    /// True when no process whose command line holds the text is left within a second.
    /// </summary>
    public static bool Stops(string commandLineText) =>
        SpinWait.SpinUntil(() => !IsRunning(commandLineText), TimeSpan.FromSeconds(1));

    public static IFingerprintService Fingerprint { get; } = new LinuxFingerprintService(NullLogger<LinuxFingerprintService>.Instance);

    public static LicenseService CreateLicenseService(FakeKeygenHandler handler) => new(
        new KeygenClient(new HttpClient(handler), Fingerprint, NullLogger<KeygenClient>.Instance),
        Fingerprint,
        NullLogger<LicenseService>.Instance,
        new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance));

    public static string Params(object parameters) => JsonSerializer.Serialize(parameters);

    public static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement;
}

/// <summary>
/// The licensing server as the tests see it: records each request and answers with the reply
/// that the test gives for its path.
/// </summary>
internal class FakeKeygenHandler : HttpMessageHandler
{
    private readonly Dictionary<string, (HttpStatusCode Status, string Body)> _replies = new();

    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = new();

    public FakeKeygenHandler Reply(string pathEnd, HttpStatusCode status, string body)
    {
        _replies[pathEnd] = (status, body);
        return this;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(ct);
        Requests.Add((request, body));
        var reply = _replies.FirstOrDefault(r => request.RequestUri!.AbsolutePath.EndsWith(r.Key)).Value;
        return new HttpResponseMessage(reply.Body == null ? HttpStatusCode.NotFound : reply.Status)
        {
            Content = new StringContent(reply.Body ?? "{\"errors\":[{\"title\":\"Not found\"}]}")
        };
    }
}
