using System.Text.Json;
using static LeanMcp.Tests.TestEnvironment;

namespace LeanMcp.Tests;

/// <summary>
/// Jobs 9 to 24: lean_analyze through its dispatch, on the demo project and the Lean stand-in.
/// </summary>
public class AnalyzeJobTests
{
    private static async Task<JsonElement> AnalyzeAsync(string action, object parameters) =>
        Json(await (await ToolsOnDemoAsync()).DispatchAnalyzeAsync(action, Params(parameters)));

    private static string Main => ProjectFile("Main.lean");

    [Fact]
    public async Task CheckFile_ReportsErrorsWarningsAndSorries()
    {
        var main = await AnalyzeAsync("check_file", new { path = Main });
        var broken = await AnalyzeAsync("check_file", new { path = ProjectFile("Broken.lean") });
        var slow = Path.Combine(Root, "Slow.lean");
        File.WriteAllText(slow, SlowCode);
        var timedOut = Json(await (await ToolsTimingOutAsync()).DispatchAnalyzeAsync("check_file", Params(new { path = slow })));

        Assert.True(main.GetProperty("Success").GetBoolean());
        Assert.Equal(2, main.GetProperty("Warnings").GetArrayLength());
        Assert.Equal("declaration uses 'sorry'", main.GetProperty("Warnings")[0].GetProperty("Message").GetString());
        Assert.Equal(2, main.GetProperty("Sorries").GetArrayLength());
        Assert.False(broken.GetProperty("Success").GetBoolean());
        var error = Assert.Single(broken.GetProperty("Errors").EnumerateArray());
        Assert.Equal((2, 2, "omega: tactic failed"),
            (error.GetProperty("Line").GetInt32(), error.GetProperty("Column").GetInt32(), error.GetProperty("Message").GetString()));
        Assert.False(timedOut.GetProperty("Success").GetBoolean());
        Assert.True(Stops(slow));
    }

    [Fact]
    public async Task FindSorries_GivesLineAndDeclaration()
    {
        var sorries = await AnalyzeAsync("find_sorries", new { path = Main });

        Assert.Equal(new[] { "5 t", "14 app" }, sorries.EnumerateArray().Select(s =>
            $"{s.GetProperty("Line")} {s.GetProperty("Name").GetString()}"));
    }

    [Fact]
    public async Task AuditSorries_ShowsTheGoalAtEachSorry_WithTacticsAndDifficulty()
    {
        var audit = await (await ToolsOnDemoAsync()).DispatchAnalyzeAsync("audit_sorries", Params(new { path = Main }));

        Assert.Contains("⚠️ **Found 2 sorry/sorries**", audit);
        Assert.Contains("⊢ n + 0 = n", audit);
        Assert.Contains("⊢ xs ++ [] = xs", audit);
        Assert.Contains("- `rfl` (⭐⭐⭐)", audit);
        Assert.Contains("**Estimated Difficulty**: 🟢 Easy", audit);
        Assert.DoesNotContain("\"difficulty\": \"Unknown\"", audit);
    }

    [Fact]
    public async Task GoalAt_GivesTheGoalAndHypothesesAfterTheLine_OrBeforeItsSorry()
    {
        var goal = await AnalyzeAsync("goal_at", new { path = Main, line = 13 });
        var atSorry = await AnalyzeAsync("goal_at", new { path = Main, line = 14 });
        var term = Path.Combine(Root, "Term.lean");
        File.WriteAllText(term, "theorem z (n : Nat) : 0 + n = n := sorry\n");
        var atTermSorry = await AnalyzeAsync("goal_at", new { path = term, line = 1 });

        Assert.True(goal.GetProperty("Success").GetBoolean());
        Assert.Equal("xs ++ [] = xs", goal.GetProperty("Goals")[0].GetProperty("Type").GetString());
        Assert.Contains(("xs", "List Nat"), goal.GetProperty("Hypotheses").EnumerateArray()
            .Select(h => (h.GetProperty("Name").GetString(), h.GetProperty("Type").GetString())));
        Assert.Equal("xs ++ [] = xs", atSorry.GetProperty("Goals")[0].GetProperty("Type").GetString());
        Assert.Equal("0 + n = n", atTermSorry.GetProperty("Goals")[0].GetProperty("Type").GetString());
    }

    [Fact]
    public async Task SuggestTactics_RanksTheTacticsForTheGoalsShape()
    {
        var suggestions = await AnalyzeAsync("suggest_tactics", new { goal = "p ∧ q → q ∧ p" });

        var tactics = suggestions.EnumerateArray().Select(s => s.GetProperty("Tactic").GetString()).ToList();
        Assert.Equal("constructor", tactics[0]);
        Assert.Contains("intro", tactics.Take(3));
        Assert.Equal("sorry", tactics[^1]);
    }

    [Fact]
    public async Task SearchLemmas_FindsTheLemmaByNameWithItsType()
    {
        var found = await AnalyzeAsync("search_lemmas", new { pattern = "Nat.add_comm" });
        var missing = await AnalyzeAsync("search_lemmas", new { pattern = "Nat.no_such_lemma" });

        var lemma = Assert.Single(found.GetProperty("Lemmas").EnumerateArray());
        Assert.Equal(("Nat.add_comm", "∀ (n m : Nat), n + m = m + n"),
            (lemma.GetProperty("Name").GetString(), lemma.GetProperty("Type").GetString()));
        Assert.Empty(missing.GetProperty("Lemmas").EnumerateArray());
        Assert.StartsWith("No lemmas found", missing.GetProperty("ErrorMessage").GetString());
    }

    [Fact]
    public async Task SearchByType_FindsTheLemmaThatProvesTheType()
    {
        var found = await AnalyzeAsync("search_by_type", new { type = "a + b = b + a" });

        Assert.Equal("Nat.add_comm", found.GetProperty("Lemmas")[0].GetProperty("Name").GetString());
    }

    [Fact]
    public async Task FillSorry_TriesTacticsUntilOneClosesTheGoal()
    {
        var filled = await AnalyzeAsync("fill_sorry", new { path = Main, line = 14 });

        Assert.True(filled.GetProperty("Success").GetBoolean());
        Assert.Equal("exact?", filled.GetProperty("SuccessfulTactic").GetString());
        var tried = filled.GetProperty("TriedTactics").EnumerateArray().ToList();
        Assert.Equal(5, tried.Count);
        Assert.Equal("simp made no progress", tried[1].GetProperty("ErrorMessage").GetString());
        Assert.Contains("⊢ xs ++ [] = xs", filled.GetProperty("GoalState").GetString());
    }

    [Fact]
    public async Task RefineGoal_ShowsTheGoalsLeft_OrThatTheProofIsComplete()
    {
        var tools = await ToolsOnDemoAsync();

        var open = Json(await tools.DispatchAnalyzeAsync("refine_goal", Params(new { goal = "∀ n : Nat, n + 0 = n", tactic = "intro k" })));
        var done = Json(await tools.DispatchAnalyzeAsync("refine_goal", Params(new { goal = "2 + 2 = 4", tactic = "norm_num" })));
        var failed = Json(await tools.DispatchAnalyzeAsync("refine_goal", Params(new { goal = "2 + 2 = 5", tactic = "induction" })));
        var timedOut = Json(await (await ToolsTimingOutAsync()).DispatchAnalyzeAsync("refine_goal", Params(new { goal = "2 + 2 = 4", tactic = "norm_num" })));

        Assert.False(open.GetProperty("IsComplete").GetBoolean());
        Assert.Equal("k + 0 = k", open.GetProperty("NewGoals")[0].GetProperty("Type").GetString());
        Assert.True(done.GetProperty("IsComplete").GetBoolean());
        Assert.False(failed.GetProperty("Success").GetBoolean());
        Assert.Equal("induction: tactic failed", failed.GetProperty("ErrorMessage").GetString());
        Assert.False(timedOut.GetProperty("Success").GetBoolean());
        Assert.StartsWith("Analysis timed out", timedOut.GetProperty("ErrorMessage").GetString());
    }

    [Fact]
    public async Task LibrarySearch_GivesTheLemmaAndTheProofTerm()
    {
        var found = await AnalyzeAsync("library_search", new { goal = "x + y = y + x" });

        var lemma = found.GetProperty("FoundLemmas")[0];
        Assert.Equal(("Nat.add_comm", "exact Nat.add_comm x y"),
            (lemma.GetProperty("Name").GetString(), lemma.GetProperty("Type").GetString()));
    }

    [Fact]
    public async Task SimpTrace_ListsEachRewrite()
    {
        var trace = await AnalyzeAsync("simp_trace", new { goal = "(k + 0) + 0 = k", lemmas = new[] { "Nat.add_zero" } });

        Assert.True(trace.GetProperty("Success").GetBoolean());
        var steps = trace.GetProperty("Steps").EnumerateArray().ToList();
        Assert.Equal(2, steps.Count);
        Assert.Equal("Nat.add_zero", steps[0].GetProperty("LemmaUsed").GetString());
        Assert.Equal("Nat.add_zero:1000, (k + 0) + 0", steps[0].GetProperty("Before").GetString());
        Assert.Equal("k", steps[1].GetProperty("After").GetString());
    }

    [Fact]
    public async Task OptimizeImports_ListsTheUnusedImport()
    {
        var result = await AnalyzeAsync("optimize_imports", new { path = Main });

        Assert.Equal(new[] { "Extra" }, result.GetProperty("RemovedImports").EnumerateArray().Select(i => i.GetString()));
    }

    [Fact]
    public async Task ImportAnalysis_SplitsDirectAndTransitiveImports()
    {
        var result = await AnalyzeAsync("import_analysis", new { path = Main });

        Assert.Equal(new[] { "Mathlib.Tactic", "Extra" }, result.GetProperty("DirectImports").EnumerateArray().Select(i => i.GetString()));
        Assert.Equal(new[] { "Helper" }, result.GetProperty("TransitiveImports").EnumerateArray().Select(i => i.GetString()));
    }

    [Fact]
    public async Task AuditAxioms_SeparatesStandardCustomAndDangerousAxioms()
    {
        var all = await AnalyzeAsync("audit_axioms", new { path = Main });
        var one = await AnalyzeAsync("audit_axioms", new { path = Main, theorem = "swap" });
        var spaced = Path.Combine(Root, "Spaced.lean");
        File.WriteAllText(spaced, "namespace Demo\n\ntheorem inner (n : Nat) : n + 0 = n := by\n  sorry\n\nend Demo\n\n" +
            "theorem Demo.outer (n : Nat) : n + 0 = n := Demo.inner n\n");
        var namespaced = await AnalyzeAsync("audit_axioms", new { path = spaced });
        var timedOut = Json(await (await ToolsTimingOutAsync()).DispatchAnalyzeAsync("audit_axioms", Params(new { path = Main })));

        Assert.Equal("t, swap, em', app", all.GetProperty("TheoremName").GetString());
        Assert.Equal("sorryAx", Assert.Single(all.GetProperty("StandardAxioms").EnumerateArray()).GetProperty("Name").GetString());
        var custom = Assert.Single(all.GetProperty("CustomAxioms").EnumerateArray());
        Assert.Equal(("my_choice", "em'"), (custom.GetProperty("Name").GetString(), custom.GetProperty("DefinedIn").GetString()));
        Assert.Contains("sorryAx - proof contains sorry!", all.GetProperty("DangerousAxioms").EnumerateArray().Select(a => a.GetString()));
        Assert.Empty(one.GetProperty("StandardAxioms").EnumerateArray());
        Assert.Empty(one.GetProperty("CustomAxioms").EnumerateArray());
        Assert.Equal("Demo.inner, Demo.outer", namespaced.GetProperty("TheoremName").GetString());
        Assert.False(timedOut.GetProperty("Success").GetBoolean());
    }

    [Fact]
    public async Task SemanticSearch_GivesExactAndPatternMatches()
    {
        var result = await AnalyzeAsync("semantic_search", new { goal = "⊢ n + 0 = n" });

        var exact = result.GetProperty("ExactMatches")[0];
        Assert.Equal(("Nat.add_zero", 1.0), (exact.GetProperty("LemmaName").GetString(), exact.GetProperty("Similarity").GetDouble()));
        Assert.Contains("Nat.zero_add", result.GetProperty("SimilarMatches").EnumerateArray().Select(m => m.GetProperty("LemmaName").GetString()));
    }

    [Fact]
    public async Task FillSorryCode_FindsTheFirstTacticThatWorks()
    {
        var result = await AnalyzeAsync("fill_sorry_code", new { code = "example (n : Nat) : n * 1 = n := by\n  sorry" });

        Assert.True(result.GetProperty("Success").GetBoolean());
        Assert.Equal("omega", result.GetProperty("SuccessfulTactic").GetString());
        Assert.Equal(new[] { "rfl", "trivial", "decide", "omega" },
            result.GetProperty("TriedTactics").EnumerateArray().Select(t => t.GetProperty("Name").GetString()));
    }
}
