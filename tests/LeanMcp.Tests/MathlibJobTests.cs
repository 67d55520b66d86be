/*
 * Exercises lean_mathlib through its dispatcher: each test builds services with
 * TestEnvironment.CreateTools, passes an action name and JSON parameters made by Params, and
 * checks the Markdown or JSON text that comes back. The active project is remembered in a config
 * file under the temporary data folder, so a choice made through one tools instance is visible to
 * a fresh one, and the tests rely on this to prove persistence. Tests in the assembly run one at a
 * time, so they share that file and the demo project without racing.
 */
using static LeanMcp.Tests.TestEnvironment;

namespace LeanMcp.Tests;

/// <summary>
/// Jobs 4 to 8: lean_mathlib through its dispatch, on the Lean and Lake stand-ins.
/// </summary>
public class MathlibJobTests
{
    [Fact]
    public async Task Status_FindsTheProjectUnderHome_AndMakesItActive()
    {
        // With no remembered project, status searches the projects under HOME and makes the demo
        // project active.
        ForgetActiveProject();

        // A null paramsJson is accepted for actions that take no parameters.
        var status = await CreateTools().DispatchMathlibAsync("status", null);

        Assert.Contains("✅ **Lean 4**: Installed", status);
        Assert.Contains("✅ **Lake**: Available", status);
        Assert.Contains($"- `{Project}` (demo)", status);
        Assert.Contains($"### ✅ Active Project: `{Project}`", status);
    }

    [Fact]
    public async Task Guide_ExplainsSetupUseAndRun()
    {
        var guide = await CreateTools().DispatchMathlibAsync("guide", null);

        Assert.Contains("Mathlib", guide);
        Assert.Contains("action='setup'", guide);
        Assert.Contains("action='use'", guide);
        Assert.Contains("action='run'", guide);
    }

    [Fact]
    public async Task Setup_CreatesTheProject_MakesItActive_AndRefusesAFullFolder()
    {
        // The folder does not exist yet, and setup creates it.
        var path = Path.Combine(Root, "work", "Fresh");
        var tools = CreateTools();

        var created = await tools.DispatchMathlibAsync("setup", Params(new { path }));
        // The second setup targets the same folder, now not empty, and must be refused.
        var again = await tools.DispatchMathlibAsync("setup", Params(new { path }));

        Assert.Contains($"Mathlib project created at `{path}`", created);
        // Setup still reports the project as created when the cache download step has problems.
        Assert.Contains("Cache download had issues", created);
        Assert.Contains("mathlib", File.ReadAllText(Path.Combine(path, "lakefile.lean")));
        Assert.True(File.Exists(Path.Combine(path, "Fresh.lean")));
        Assert.Contains("already exists and is not empty", again);
        // A fresh tools instance reads the remembered project, which shows that setup also made
        // the new project active.
        Assert.Contains($"Active Project: `{path}`", await CreateTools().DispatchMathlibAsync("status", null));
    }

    [Fact]
    public async Task Use_IsRememberedAcrossRestarts_AndNeedsALakeProject()
    {
        // A real folder without a lakefile, to test the Lake project requirement.
        var empty = Directory.CreateDirectory(Path.Combine(Root, "work", "NoLakefile")).FullName;
        var tools = CreateTools();

        var chosen = await tools.DispatchMathlibAsync("use", Params(new { path = Project }));
        var refused = await tools.DispatchMathlibAsync("use", Params(new { path = empty }));
        // Three cases: a valid project, a folder without a lakefile and a path that does not
        // exist.
        var missing = await tools.DispatchMathlibAsync("use", Params(new { path = Path.Combine(Root, "nowhere") }));

        Assert.StartsWith($"✅ Active project set to `{Project}`", chosen);
        Assert.Contains("missing lakefile.lean or lakefile.toml", refused);
        Assert.Contains("does not exist", missing);
        // The two refused calls must leave the earlier valid choice in place.
        Assert.Contains($"Active Project: `{Project}`", await CreateTools().DispatchMathlibAsync("status", null));
    }

    [Fact]
    public async Task Run_ChecksCodeAgainstTheProjectsMathlib()
    {
        // Run needs an active project, and this helper sets it to the demo project.
        var tools = await ToolsOnDemoAsync();

        var good = Json(await tools.DispatchMathlibAsync("run",
            Params(new { code = "theorem s (x y : Nat) : x + y = y + x := Nat.add_comm x y\n#check @s" })));
        var bad = Json(await tools.DispatchMathlibAsync("run",
            Params(new { code = "example : 2 + 2 = 5 := by\n  decide", imports = new[] { "Mathlib.Tactic" } })));
        using var cancel = new CancellationTokenSource();
        // Started without being awaited so it can be cancelled while Lean is running.
        var running = tools.DispatchMathlibAsync("run", Params(new { code = SlowCode }), cancel.Token);
        // Cancelled half a second after Lean started, when it has read the file and is busy with it.
        SpinWait.SpinUntil(() => IsRunning("_mcp_temp_"), TimeSpan.FromSeconds(10));
        cancel.CancelAfter(TimeSpan.FromMilliseconds(500));
        // A cancelled run still returns JSON, with IsSuccess false, rather than throwing.
        var cancelled = Json(await running);

        Assert.True(good.GetProperty("IsSuccess").GetBoolean());
        Assert.Equal("s : ∀ (x y : Nat), x + y = y + x", good.GetProperty("Output").GetString());
        Assert.False(bad.GetProperty("IsSuccess").GetBoolean());
        Assert.EndsWith(":4:2: error: decide: tactic failed", bad.GetProperty("Output").GetString());
        Assert.False(cancelled.GetProperty("IsSuccess").GetBoolean());
        // The Lean process working on the temporary file must be gone within a second of
        // cancellation.
        Assert.True(Stops("_mcp_temp_"));
    }
}
