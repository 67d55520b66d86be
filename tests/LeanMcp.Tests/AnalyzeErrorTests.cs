using static LeanMcp.Tests.TestEnvironment;

namespace LeanMcp.Tests;

/// <summary>
/// The error paths that the analysis jobs rest on.
/// </summary>
public class AnalyzeErrorTests
{
    [Fact]
    public async Task MissingFile_IsReportedByEveryFileAction()
    {
        var tools = await ToolsOnDemoAsync();
        var path = ProjectFile("Missing.lean");
        var file = Params(new { path });
        var fileAndLine = Params(new { path, line = 1 });

        Assert.Contains($"File not found: {path}", await tools.DispatchAnalyzeAsync("check_file", file));
        Assert.Contains("ERROR_CODE: -32002", await tools.DispatchAnalyzeAsync("audit_sorries", file));
        Assert.Equal("[]", await tools.DispatchAnalyzeAsync("find_sorries", file));
        foreach (var (action, parameters) in new[] { ("goal_at", fileAndLine), ("fill_sorry", fileAndLine),
                     ("optimize_imports", file), ("import_analysis", file), ("audit_axioms", file) })
        {
            var result = Json(await tools.DispatchAnalyzeAsync(action, parameters));
            Assert.False(result.GetProperty("Success").GetBoolean());
            Assert.Equal($"File not found: {path}", result.GetProperty("ErrorMessage").GetString());
        }
    }

    [Fact]
    public async Task LineOutOfRange_IsRefused()
    {
        var tools = await ToolsOnDemoAsync();
        var main = ProjectFile("Main.lean");

        var goal = Json(await tools.DispatchAnalyzeAsync("goal_at", Params(new { path = main, line = 99 })));
        var fill = Json(await tools.DispatchAnalyzeAsync("fill_sorry", Params(new { path = main, line = 0 })));

        Assert.Equal("Line 99 out of range (file has 14 lines)", goal.GetProperty("ErrorMessage").GetString());
        Assert.Equal("Line 0 out of range (file has 14 lines)", fill.GetProperty("ErrorMessage").GetString());
    }

    [Fact]
    public async Task NothingToFill_IsSaid()
    {
        var tools = await ToolsOnDemoAsync();

        var code = Json(await tools.DispatchAnalyzeAsync("fill_sorry_code", Params(new { code = "example : True := trivial" })));
        var audit = await tools.DispatchAnalyzeAsync("audit_sorries", Params(new { path = ProjectFile("Broken.lean") }));

        Assert.Equal("Code does not contain 'sorry'. Nothing to fill.", code.GetProperty("ErrorMessage").GetString());
        Assert.Contains("No sorries found!", audit);
    }

    [Fact]
    public async Task NoActiveProject_IsSaidByTheProjectActions()
    {
        ForgetActiveProject();
        var tools = CreateTools();

        foreach (var (action, parameters) in new[] { ("search_lemmas", Params(new { pattern = "Nat.add_comm" })),
                     ("library_search", Params(new { goal = "True" })), ("semantic_search", Params(new { goal = "True" })) })
        {
            var result = Json(await tools.DispatchAnalyzeAsync(action, parameters));
            Assert.False(result.GetProperty("Success").GetBoolean());
            Assert.StartsWith("No active Mathlib project", result.GetProperty("ErrorMessage").GetString());
        }
    }
}
