/*
 * Runs the Lean compiler on user files or on small Lean snippets and turns the text it prints into
 * result records by regular-expression matching. Lean is run either directly or as `lake env lean`
 * inside a Lake project, and each snippet is written to a uniquely named temporary file first.
 * Checking, sorry auditing, goal inspection, sorry filling, lemma search, simp tracing and axiom
 * auditing all go through RunLeanAsync or RunLakeEnvLeanAsync, which share the timeout read once
 * in the constructor. Where a project is needed, FindLakeProject walks up to the nearest lakefile
 * and otherwise falls back to MathlibService's active project, which most snippet-based searches
 * require outright. AuditSorriesAsync chains FindSorriesInFileAsync, GetGoalAtAsync,
 * SuggestTacticsAsync and EstimateGoalDifficulty into one markdown report, and every temporary
 * file is deleted in a finally block with delete failures ignored.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace LeanMcp.Services;

/// <summary>
/// Service for comprehensive Lean file analysis including sorry extraction,
/// goal state tracking, and tactic suggestions
/// </summary>
public class FileAnalysisService
{
    private readonly ILogger<FileAnalysisService> _logger;
    /// <summary>
    /// Supplies the active Mathlib project path, which the snippet-based searches require and which
    /// FindLakeProject uses as its fallback when no lakefile is found above a file.
    /// </summary>
    private readonly MathlibService _mathlibService;
    /// <summary>
    /// Consulted only for IsLeanAvailable, before RunLeanAsync starts a plain `lean` process; the
    /// lake path does not check it.
    /// </summary>
    private readonly LeanService _leanService;
    /// <summary>
    /// Per-process limit used by RunLeanAsync, RunLakeEnvLeanAsync and OptimizeImportsAsync;
    /// ImportAnalysisAsync uses its own fixed 30 seconds instead.
    /// </summary>
    private readonly TimeSpan _analysisTimeout;
    /// <summary>
    /// Fallback when LEAN_ANALYSIS_TIMEOUT_SECONDS is unset or does not parse as an integer.
    /// </summary>
    private const int DefaultTimeoutSeconds = 180;

    public FileAnalysisService(
        ILogger<FileAnalysisService> logger,
        MathlibService mathlibService,
        LeanService leanService)
    {
        _logger = logger;
        _mathlibService = mathlibService;
        _leanService = leanService;
        
        // The variable is read once, at construction, so changing it later has no effect on an
        // existing instance. A value of "60" gives a 60-second limit; "abc" or an unset variable
        // gives 180.
        var timeoutSeconds = int.TryParse(Environment.GetEnvironmentVariable("LEAN_ANALYSIS_TIMEOUT_SECONDS"), out var t) ? t : DefaultTimeoutSeconds;
        _analysisTimeout = TimeSpan.FromSeconds(timeoutSeconds);
    }

    /// <summary>
    /// Run a full file check and return structured results
    /// </summary>
    public async Task<FileCheckResult> CheckFileAsync(string filePath, CancellationToken ct = default)
    {
        // Started before the existence check so that even the not-found result reports an elapsed
        // time.
        var stopwatch = Stopwatch.StartNew();

        if (!File.Exists(filePath))
        {
            return new FileCheckResult(
                Success: false,
                FilePath: filePath,
                Errors: new List<LeanDiagnostic> { new(0, 0, "error", $"File not found: {filePath}") },
                Warnings: new List<LeanDiagnostic>(),
                Sorries: new List<SorryInfo>(),
                RawOutput: "",
                ElapsedTime: stopwatch.Elapsed
            );
        }

        _logger.LogInformation("Checking file: {Path}", filePath);

        // Find project root
        var projectRoot = FindLakeProject(filePath);
        string rawOutput;
        // A run that failed without a parsable error (a timeout, or Lean or lake not started)
        // is no pass.
        bool ran;

        // A non-null root means the file is compiled through `lake env lean` so project and
        // Mathlib imports resolve; since FindLakeProject can return the active Mathlib project,
        // this branch is also taken for files outside any lakefile tree when such a project
        // exists.
        if (projectRoot != null)
        {
            (ran, rawOutput) = await RunLakeEnvLeanAsync(filePath, projectRoot, ct);
        }
        else
        {
            (ran, rawOutput) = await RunLeanAsync(filePath, ct);
        }

        // Stopped before parsing and the sorry scan, so ElapsedTime measures the compiler run, not
        // the post-processing.
        stopwatch.Stop();

        var (errors, warnings) = ParseDiagnostics(rawOutput);
        // Sorries come from a plain text scan of the file on disk, independent of Lean's output,
        // so they are listed even when the compile failed or timed out.
        var sorries = await FindSorriesInFileAsync(filePath, ct);

        // Sorries do not affect Success: a file whose only findings are sorries passes as long as
        // the process exited with code 0 and no error diagnostic was parsed.
        return new FileCheckResult(
            Success: ran && errors.Count == 0,
            FilePath: filePath,
            Errors: errors,
            Warnings: warnings,
            Sorries: sorries,
            RawOutput: rawOutput,
            ElapsedTime: stopwatch.Elapsed
        );
    }

    /// <summary>
    /// Parse Lean diagnostic output
    /// </summary>
    private (List<LeanDiagnostic> errors, List<LeanDiagnostic> warnings) ParseDiagnostics(string output)
    {
        var errors = new List<LeanDiagnostic>();
        var warnings = new List<LeanDiagnostic>();

        // Pattern: file.lean:LINE:COL: error/warning: MESSAGE
        var pattern = @"^(.+?):(\d+):(\d+):\s*(error|warning|info):\s*(.+?)(?=(?:\n.+?:\d+:\d+:|$))";
        
        var matches = Regex.Matches(output, pattern, RegexOptions.Multiline | RegexOptions.Singleline);
        
        foreach (Match match in matches)
        {
            var line = int.Parse(match.Groups[2].Value);
            var column = int.Parse(match.Groups[3].Value);
            var severity = match.Groups[4].Value;
            var message = match.Groups[5].Value.Trim();

            var diagnostic = new LeanDiagnostic(line, column, severity, message);

            // Diagnostics with severity "info" are matched but fall through both branches and are
            // dropped.
            if (severity == "error")
                errors.Add(diagnostic);
            else if (severity == "warning")
                warnings.Add(diagnostic);
        }

        // Also catch simpler error format without columns
        if (errors.Count == 0 && output.Contains("error", StringComparison.OrdinalIgnoreCase))
        {
            var simplePattern = @"(\d+):(\d+):\s*(error):\s*(.+)";
            var simpleMatches = Regex.Matches(output, simplePattern, RegexOptions.IgnoreCase);
            
            foreach (Match match in simpleMatches)
            {
                errors.Add(new LeanDiagnostic(
                    int.Parse(match.Groups[1].Value),
                    int.Parse(match.Groups[2].Value),
                    "error",
                    match.Groups[4].Value.Trim()
                ));
            }
        }

        return (errors, warnings);
    }

    /// <summary>
    /// Extract all sorry statements from a file with their context
    /// </summary>
    public async Task<List<SorryInfo>> FindSorriesInFileAsync(string filePath, CancellationToken ct = default)
    {
        // A missing file yields an empty list rather than an error; callers that need to
        // distinguish the two check existence themselves first.
        var sorries = new List<SorryInfo>();
        
        if (!File.Exists(filePath))
            return sorries;

        var content = await File.ReadAllLinesAsync(filePath, ct);
        // Both values carry over from the most recent matching declaration line to every later
        // line and are never reset, so a sorry is attributed to the last theorem, lemma, def or
        // example seen above it.
        string? currentDeclaration = null;
        string? currentType = null;

        for (int i = 0; i < content.Length; i++)
        {
            var line = content[i];
            var lineNum = i + 1;

            // Track current theorem/lemma/def
            var declMatch = Regex.Match(line, @"^\s*(theorem|lemma|def|example)\s+(\w+)");
            // A word must follow the keyword, so an unnamed `example : P` or `example (n : ℕ)`
            // does not match and its sorries keep the previous declaration's name and type.
            if (declMatch.Success)
            {
                currentDeclaration = declMatch.Groups[2].Value;
                
                // Try to extract the type after the colon
                var colonIdx = line.IndexOf(':');
                // Only the declaration line itself is searched; a signature that continues onto
                // later lines leaves the type cut at the end of the first line.
                if (colonIdx > 0)
                {
                    var afterColon = colonIdx + 1;
                    var beforeBy = line.IndexOf(":=");
                    var beforeWhere = line.IndexOf(" where");
                    var endIdx = beforeBy > 0 ? beforeBy : (beforeWhere > 0 ? beforeWhere : line.Length);
                    // For "theorem foo : a = b := by", the first colon sits after foo and ":=" is
                    // found later, so the type is "a = b". When the only colon is the one in ":=",
                    // as in "def x := 5", endIdx is one below afterColon, the slice is skipped,
                    // and currentType keeps its earlier value.
                    if (endIdx >= afterColon)
                        currentType = line[afterColon..endIdx].Trim();
                }
            }

            // Find sorry
            if (line.Contains("sorry"))
            {
                var dependencies = new List<string>();

                sorries.Add(new SorryInfo(
                    Line: lineNum,
                    Name: currentDeclaration,
                    Type: currentType,
                    Dependencies: dependencies
                ));
            }
        }

        return sorries;
    }

    /// <summary>
    /// Generate an audit report of all sorries with suggested fixes
    /// </summary>
    public async Task<string> AuditSorriesAsync(string filePath, CancellationToken ct = default)
    {
        // A missing file returns an error text with a code line rather than throwing, so callers
        // always get a string back.
        if (!File.Exists(filePath))
            return $"ERROR_CODE: -32002\nERROR: File not found: {filePath}";

        var sorries = await FindSorriesInFileAsync(filePath, ct);
        var fileName = Path.GetFileName(filePath);

        var sb = new StringBuilder();
        sb.AppendLine($"## Sorry Audit: {fileName}");
        sb.AppendLine();

        // With no sorries the report ends here, without the summary table or JSON block.
        if (sorries.Count == 0)
        {
            sb.AppendLine("✅ **No sorries found!** All proofs are complete.");
            return sb.ToString();
        }

        sb.AppendLine($"⚠️ **Found {sorries.Count} sorry/sorries**");
        sb.AppendLine();

        // Collects one anonymous object per sorry for the JSON block at the end; System.Text.Json
        // with default options writes these lowercase member names as they are declared.
        var enhancedSorries = new List<object>();

        foreach (var sorry in sorries)
        {
            sb.AppendLine($"### Sorry at Line {sorry.Line}");
            sb.AppendLine();
            sb.AppendLine($"**Declaration**: `{sorry.Name ?? "(anonymous)"}`");
            if (!string.IsNullOrEmpty(sorry.Type))
                sb.AppendLine($"**Type**: `{sorry.Type}`");
            sb.AppendLine();

            // Try to get goal state
            var goalResult = await GetGoalAtAsync(filePath, sorry.Line, ct);
            // Each sorry costs one separate Lean run in GetGoalAtAsync, plus one suggestion lookup
            // per goal, so the audit time grows with the number of sorries.
            if (goalResult.Success && goalResult.Goals.Count > 0)
            {
                sb.AppendLine("**Goal State**:");
                foreach (var goal in goalResult.Goals)
                {
                    sb.AppendLine($"```");
                    sb.AppendLine($"⊢ {goal.Type}");
                    sb.AppendLine($"```");

                    // Get tactic suggestions
                    var suggestions = await SuggestTacticsAsync(goal.Type, null, ct);
                    // Suggestions come from the goal text alone, with no context, and arrive
                    // already sorted by descending confidence, so Take(5) shows the five
                    // strongest.
                    if (suggestions.Count > 0)
                    {
                        sb.AppendLine();
                        sb.AppendLine("**Suggested Tactics**:");
                        foreach (var s in suggestions.Take(5))
                        {
                            // Confidence 0.9 shows three stars, 0.6 shows two and 0.1 shows one;
                            // the cut-offs are 0.8 and 0.5.
                            var confidence = s.Confidence >= 0.8 ? "⭐⭐⭐" : s.Confidence >= 0.5 ? "⭐⭐" : "⭐";
                            sb.AppendLine($"- `{s.Tactic}` ({confidence}) - {s.Description}");
                        }
                    }
                }

                // Estimate proof difficulty
                var difficulty = EstimateGoalDifficulty(goalResult.Goals, goalResult.Hypotheses);
                // The difficulty just computed looks only at the first goal's text.
                sb.AppendLine();
                sb.AppendLine($"**Estimated Difficulty**: {difficulty}");

                enhancedSorries.Add(new
                {
                    line = sorry.Line,
                    name = sorry.Name,
                    type = sorry.Type,
                    goals = goalResult.Goals.Select(g => g.Type).ToList(),
                    difficulty
                });
            }
            else
            {
                // When no goal could be read the entry keeps the same fields, with empty goals and
                // "Unknown", so every JSON element has one shape.
                enhancedSorries.Add(new
                {
                    line = sorry.Line,
                    name = sorry.Name,
                    type = sorry.Type,
                    goals = new List<string>(),
                    difficulty = "Unknown"
                });
            }

            sb.AppendLine();
            sb.AppendLine("---");
            sb.AppendLine();
        }

        // Summary
        sb.AppendLine("### Summary");
        sb.AppendLine();
        sb.AppendLine("| Metric | Value |");
        sb.AppendLine("|--------|-------|");
        sb.AppendLine($"| Total Sorries | {sorries.Count} |");
        // Name is either null or not, so the named and anonymous counts always add up to the
        // total.
        sb.AppendLine($"| Named Declarations | {sorries.Count(s => s.Name != null)} |");
        sb.AppendLine($"| Anonymous | {sorries.Count(s => s.Name == null)} |");
        sb.AppendLine();
        sb.AppendLine("💡 **Quick Actions**:");
        sb.AppendLine("- Use `fill_sorry` with `paramsJson={\"path\":\"...\", \"line\":N}` to auto-fill");
        sb.AppendLine("- Use `goal_at` to inspect specific goal states");
        sb.AppendLine("- Use `suggest_tactics` for detailed tactic recommendations");
        sb.AppendLine();
        sb.AppendLine("<details><summary>JSON Output</summary>");
        sb.AppendLine();
        sb.AppendLine("```json");
        // Indented output keeps the JSON readable inside the collapsible details block of the
        // markdown.
        sb.AppendLine(System.Text.Json.JsonSerializer.Serialize(enhancedSorries, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        sb.AppendLine("```");
        sb.AppendLine("</details>");

        return sb.ToString();
    }

    /// <summary>
    /// Estimate the difficulty of proving a goal based on heuristics
    /// </summary>
    private string EstimateGoalDifficulty(List<GoalInfo> goals, List<HypothesisInfo> hypotheses)
    {
        // AuditSorriesAsync calls this only when goals exist, but the guard keeps the goals[0]
        // access from throwing on an empty list.
        if (goals.Count == 0)
            return "Unknown";

        // Only the first goal is scored; any further goals do not change the rating.
        var goalType = goals[0].Type;

        // Simple heuristics
        int score = 0;

        // Type-based scoring
        if (goalType.Contains("True"))
            return "🟢 Trivial";
        
        // Matches a bare equation between two single words, such as "a = b" or "x=y"; anything
        // with spaces inside either side falls through to scoring.
        if (Regex.IsMatch(goalType, @"^\w+\s*=\s*\w+$"))
            return "🟢 Easy (reflexivity)";

        // Count quantifiers
        score += Regex.Matches(goalType, @"[∀∃]").Count * 2;
        
        // Count implications
        score += Regex.Matches(goalType, @"[→↔]").Count;
        
        // Complex types
        if (goalType.Contains("Finset") || goalType.Contains("Set"))
            score += 2;
        
        // Worked example: "∀ x : ℝ, x ≤ x + 1" scores 2 for ∀, 0 for arrows, 3 for ℝ and 18/50 = 0
        // for length, a total of 5, which maps to Challenging. "∀ n, n + 0 = n" scores 2,
        // Moderate.
        if (goalType.Contains("Real") || goalType.Contains("ℝ"))
            score += 3;
        
        if (goalType.Contains("Complex") || goalType.Contains("ℂ"))
            score += 4;

        // Length of type expression
        score += goalType.Length / 50;

        // Every addition is non-negative, so the score is never below 0 and 0 or 1 is the lowest
        // band.
        return score switch
        {
            0 or 1 => "🟢 Easy",
            2 or 3 => "🟡 Moderate",
            4 or 5 => "🟠 Challenging",
            _ => "🔴 Complex"
        };
    }

    /// <summary>
    /// Get the goal state at a specific line in a file
    /// </summary>
    public async Task<GoalStateResult> GetGoalAtAsync(string filePath, int line, CancellationToken ct = default)
    {
        // All failure results carry empty goal and hypothesis lists, so callers can read Goals
        // without a null check.
        if (!File.Exists(filePath))
            return new GoalStateResult(false, null, new List<GoalInfo>(), new List<HypothesisInfo>(), $"File not found: {filePath}");

        var content = await File.ReadAllLinesAsync(filePath, ct);
        
        // The line number is 1-based: 1 is the first line and content.Length the last; 0 or
        // anything past the end is rejected before any file is written.
        if (line < 1 || line > content.Length)
            return new GoalStateResult(false, null, new List<GoalInfo>(), new List<HypothesisInfo>(), $"Line {line} out of range (file has {content.Length} lines)");

        // Insert trace_state after the target line
        var modifiedContent = new List<string>(content);
        
        // Inserting at index `line` puts `trace_state` directly after the 1-based target line,
        // which sits at index line-1. For line 5 it goes in at index 5 and becomes the sixth line.
        // The two-space indent is meant to keep it inside an indented `by` block so Lean prints
        // the goals at that point.
        // A sorry tactic has closed its goal by the end of its line, and a term-mode sorry takes no
        // tactic after it, so on a line with one, trace_state goes in front of that sorry instead.
        var traced = Regex.Replace(content[line - 1], @"(^\s*(?:·\s*)?|\bby\s+)sorry\b", "$1trace_state; sorry");
        // Worked examples: "  sorry" becomes "  trace_state; sorry", "· sorry" becomes "·
        // trace_state; sorry", "by sorry" becomes "by trace_state; sorry", and "theorem t : P :=
        // sorry", untouched by the first pattern, becomes "theorem t : P := by trace_state;
        // sorry".
        traced = Regex.Replace(traced, @":=\s*sorry\b", ":= by trace_state; sorry");
        // Comparing with the untouched line tells whether either rewrite applied; only when
        // neither did is a separate trace line inserted.
        if (traced == content[line - 1])
            modifiedContent.Insert(line, $"  trace_state");
        else
            modifiedContent[line - 1] = traced;

        // Write to temp file
        var tempFile = Path.Combine(Path.GetDirectoryName(filePath)!, $"_goal_check_{Guid.NewGuid():N}.lean");
        
        // The temporary copy sits in the source file's own directory, and the project root is
        // looked up from the original path, so both resolve to the same project.
        try
        {
            // The GUID in "N" format is 32 hex digits without hyphens, so concurrent calls on the
            // same file write to different temporary files.
            await File.WriteAllLinesAsync(tempFile, modifiedContent, ct);
            
            var projectRoot = FindLakeProject(filePath);
            string output;

            // The exit status is discarded here; whether the goal state was found is judged only
            // from what ParseGoalState can extract.
            if (projectRoot != null)
            {
                (_, output) = await RunLakeEnvLeanAsync(tempFile, projectRoot, ct);
            }
            else
            {
                (_, output) = await RunLeanAsync(tempFile, ct);
            }

            // Parse trace output
            var (goals, hypotheses) = ParseGoalState(output, line);

            // Hypotheses alone make Success true, yet ErrorMessage is still set whenever no goal
            // line was found, so both fields should be read together.
            return new GoalStateResult(
                Success: goals.Count > 0 || hypotheses.Count > 0,
                State: output,
                Goals: goals,
                Hypotheses: hypotheses,
                ErrorMessage: goals.Count == 0 ? "Could not extract goal state at this position" : null
            );
        }
        finally
        {
            // Cleanup is best effort: a failed delete is swallowed so it cannot replace the result
            // or the exception already leaving the try block.
            if (File.Exists(tempFile))
            {
                try { File.Delete(tempFile); } catch { }
            }
        }
    }

    /// <summary>
    /// Parse Lean goal state output
    /// </summary>
    private (List<GoalInfo> goals, List<HypothesisInfo> hypotheses) ParseGoalState(string output, int targetLine)
    {
        var goals = new List<GoalInfo>();
        var hypotheses = new List<HypothesisInfo>();

        // Lean 4 goal state format:
        // h1 : P
        // h2 : Q
        // ⊢ R

        var goalPattern = @"⊢\s*(.+)";
        // Without Multiline, $ means end of input and . stops at line breaks, so each type ends at
        // the next "name :" line, at ⊢, or at the end. The pattern scans the whole output, so any
        // word followed by a colon and text anywhere in it is taken as a hypothesis.
        var hypPattern = @"(\w+)\s*:\s*(.+?)(?=\n\w+\s*:|\s*⊢|$)";

        // Each ⊢ yields one goal, taking the rest of its line, numbered from 0 in order of
        // appearance. For "h : n > 0\n⊢ n ≠ 0" the goal is "n ≠ 0" and the hypothesis is h with
        // type "n > 0".
        var goalMatches = Regex.Matches(output, goalPattern);
        var index = 0;
        foreach (Match match in goalMatches)
        {
            goals.Add(new GoalInfo(index++, match.Groups[1].Value.Trim()));
        }

        var hypMatches = Regex.Matches(output, hypPattern);
        foreach (Match match in hypMatches)
        {
            hypotheses.Add(new HypothesisInfo(
                match.Groups[1].Value.Trim(),
                match.Groups[2].Value.Trim()
            ));
        }

        return (goals, hypotheses);
    }

    /// <summary>
    /// Suggest tactics for a given goal
    /// </summary>
    public async Task<List<TacticSuggestion>> SuggestTacticsAsync(string goal, string? context = null, CancellationToken ct = default)
    {
        var suggestions = new List<TacticSuggestion>();
        // The tests below are plain substring checks on the raw text; the lowercased copy is used
        // only for the Nat check.
        var goalLower = goal.ToLower();

        // Pattern-based suggestions
        if (goal.Contains("="))
        {
            // Several branches add the same tactic, and the final GroupBy keeps the first one
            // added, not the one with the highest confidence. For "a = b ∧ c < d", omega comes
            // first from this branch at 0.7 and its later 0.85 entry is discarded.
            suggestions.Add(new TacticSuggestion("rfl", "Reflexivity - proves goals of the form `a = a`", 0.9));
            suggestions.Add(new TacticSuggestion("simp +locals", "Simplifier with local definitions (Lean 4.28+)", 0.88, "simp +locals [lemma1]"));
            suggestions.Add(new TacticSuggestion("simp", "Simplifier with simp lemmas", 0.85, "simp [lemma1, lemma2]"));
            suggestions.Add(new TacticSuggestion("ring", "Prove polynomial ring equalities", 0.8));
            suggestions.Add(new TacticSuggestion("norm_num", "Numeric normalization", 0.75));
            suggestions.Add(new TacticSuggestion("omega", "Linear integer arithmetic", 0.7));
            suggestions.Add(new TacticSuggestion("ext", "Extensionality for functions/sets", 0.6));
        }

        // The substring ">" also occurs in ASCII "->" and "<->", so goals written with those
        // arrows also receive the inequality tactics.
        if (goal.Contains("≤") || goal.Contains("≥") || goal.Contains("<") || goal.Contains(">"))
        {
            suggestions.Add(new TacticSuggestion("linarith", "Linear arithmetic", 0.9));
            suggestions.Add(new TacticSuggestion("omega", "Linear integer arithmetic", 0.85));
            suggestions.Add(new TacticSuggestion("positivity", "Prove positivity of expressions", 0.7));
            suggestions.Add(new TacticSuggestion("nlinarith", "Nonlinear arithmetic (slower)", 0.5));
        }

        if (goal.Contains("∧") || goal.Contains("And"))
        {
            suggestions.Add(new TacticSuggestion("constructor", "Split conjunction into separate goals", 0.95, "constructor"));
            suggestions.Add(new TacticSuggestion("⟨_, _⟩", "Anonymous constructor", 0.8, "exact ⟨h1, h2⟩"));
            suggestions.Add(new TacticSuggestion("refine", "Partial term with holes", 0.7, "refine ⟨?_, ?_⟩"));
        }

        if (goal.Contains("∨") || goal.Contains("Or"))
        {
            suggestions.Add(new TacticSuggestion("left", "Prove left side of disjunction", 0.9));
            suggestions.Add(new TacticSuggestion("right", "Prove right side of disjunction", 0.9));
            suggestions.Add(new TacticSuggestion("cases", "Case analysis on hypothesis", 0.7, "cases h"));
        }

        if (goal.Contains("→") || goal.Contains("->"))
        {
            suggestions.Add(new TacticSuggestion("intro", "Introduce hypothesis", 0.95, "intro h"));
            suggestions.Add(new TacticSuggestion("intros", "Introduce multiple hypotheses", 0.9, "intros h1 h2"));
        }

        if (goal.Contains("∀") || goal.Contains("forall"))
        {
            suggestions.Add(new TacticSuggestion("intro", "Introduce variable", 0.95, "intro x"));
            suggestions.Add(new TacticSuggestion("intros", "Introduce multiple variables", 0.9, "intros x y"));
        }

        if (goal.Contains("∃") || goal.Contains("Exists"))
        {
            suggestions.Add(new TacticSuggestion("use", "Provide witness", 0.95, "use 42"));
            suggestions.Add(new TacticSuggestion("refine", "Provide partial witness", 0.8, "refine ⟨_, ?_⟩"));
            suggestions.Add(new TacticSuggestion("existsi", "Deprecated - use 'use' instead", 0.3));
        }

        if (goal.Contains("∈") || goal.Contains("∪") || goal.Contains("∩") || goal.Contains("⊆"))
        {
            suggestions.Add(new TacticSuggestion("simp +locals", "Simplify with local definitions (Lean 4.28+)", 0.88, "simp +locals [Set.mem_union]"));
            suggestions.Add(new TacticSuggestion("simp", "Simplify set expressions", 0.85, "simp [Set.mem_union]"));
            suggestions.Add(new TacticSuggestion("ext", "Set extensionality", 0.8, "ext x"));
            suggestions.Add(new TacticSuggestion("apply Set.mem_union_left", "Membership in union", 0.7));
        }

        if (goal.Contains("Finset"))
        {
            suggestions.Add(new TacticSuggestion("simp +locals", "Simplify with local definitions (Lean 4.28+)", 0.88));
            suggestions.Add(new TacticSuggestion("simp", "Simplify finset expressions", 0.85));
            suggestions.Add(new TacticSuggestion("ext", "Finset extensionality", 0.8));
            suggestions.Add(new TacticSuggestion("decide", "Decidable finset membership", 0.7));
        }

        // Any lowercase "nat" counts, so "Nat", "ℕ"-free text like "natural" or "Nat.succ" all add
        // omega and induction.
        if (goal.Contains("Nat") || goalLower.Contains("nat"))
        {
            suggestions.Add(new TacticSuggestion("omega", "Linear natural number arithmetic", 0.9));
            suggestions.Add(new TacticSuggestion("induction", "Induction on natural number", 0.8, "induction n with\n| zero => ...\n| succ n ih => ..."));
        }

        if (goal.Contains("¬") || goal.Contains("False"))
        {
            suggestions.Add(new TacticSuggestion("intro h", "Prove by contradiction", 0.9));
            suggestions.Add(new TacticSuggestion("contradiction", "Find contradictory hypotheses", 0.85));
            suggestions.Add(new TacticSuggestion("absurd", "Derive False from h and ¬h", 0.7, "absurd h1 h2"));
        }

        if (goal.Contains("True"))
        {
            suggestions.Add(new TacticSuggestion("trivial", "Prove True", 0.99));
            suggestions.Add(new TacticSuggestion("exact True.intro", "Explicit True proof", 0.9));
        }

        if (goal.Contains("↔") || goal.Contains("<->") || goal.Contains("Iff"))
        {
            suggestions.Add(new TacticSuggestion("constructor", "Split into forward and backward directions", 0.95));
            suggestions.Add(new TacticSuggestion("rw", "Rewrite with iff lemma", 0.7));
        }

        // General tactics always available
        suggestions.Add(new TacticSuggestion("grind +locals", "Powerful decision procedure with local defs (Lean 4.28+)", 0.75));
        // These general tactics are added for every goal, so the list is never empty and even a
        // goal matching no pattern gets at least these and the search tactics below.
        suggestions.Add(new TacticSuggestion("simp_all +decide +locals", "Full simplification with decide and locals (Lean 4.28+)", 0.72));
        suggestions.Add(new TacticSuggestion("aesop", "Automatic proof search", 0.65));

        // Extended library search options
        if (suggestions.Count < 8)
        {
            // The count here still includes duplicates. A goal matching no pattern has only the
            // three general tactics, so 3 < 8 adds the search tactics, while a goal containing "="
            // already has 10 entries and gets none.
            suggestions.Add(new TacticSuggestion("exact?", "Search for exact proof term", 0.6));
            suggestions.Add(new TacticSuggestion("apply?", "Search for applicable lemma", 0.55));
            // After deduplication the list is sorted by descending confidence; LINQ's
            // OrderByDescending is stable, so ties keep insertion order, and Take(12) then cuts
            // it, which drops the 0.1 sorry entry whenever twelve stronger tactics are present.
            suggestions.Add(new TacticSuggestion("rw?", "Search for rewrite lemma", 0.5));
        }

        // sorry as last resort
        suggestions.Add(new TacticSuggestion("sorry", "Temporarily admit goal (not a proof!)", 0.1));

        // Return unique suggestions sorted by confidence, take top 12
        return suggestions
            .GroupBy(s => s.Tactic)
            .Select(g => g.First())
            .OrderByDescending(s => s.Confidence)
            .Take(12)
            .ToList();
    }

    /// <summary>
    /// Search Mathlib for lemmas by name pattern
    /// </summary>
    public async Task<LemmaSearchResult> SearchLemmasByPatternAsync(string pattern, int maxResults = 20, CancellationToken ct = default)
    {
        // Unlike FillSorryAsync, there is no fallback to a lakefile search here; without an active
        // project nothing is run.
        var projectPath = _mathlibService.GetActiveProjectPath();
        if (projectPath == null)
            return new LemmaSearchResult(false, new List<LemmaInfo>(), "No active Mathlib project. Use lean_mathlib action='setup' first.");

        // Wildcard characters are simply removed from the pattern, so "Nat.add_*" is looked up as
        // the name "Nat.add_"; there is no glob matching.
        var lemmas = new List<LemmaInfo>();
        
        // Clean the pattern - handle different Lean naming conventions
        var cleanPattern = pattern.Replace("*", "").Replace("?", "").Trim();
        
        // Create a temp file that uses #check to look up the lemma - NO leading spaces!
        // Import enough Mathlib to have access to Finset, Set, etc.
        var searchCode = $@"
import Mathlib.Tactic
import Mathlib.Data.Finset.Basic
import Mathlib.Data.Finset.Card

#check @{cleanPattern}
";
        
        // The file is placed in the project root so `lake env lean` resolves the Mathlib imports,
        // and the same path is rewritten by every stage below, each overwriting the last.
        var tempFile = Path.Combine(projectPath, $"_search_{Guid.NewGuid():N}.lean");
        
        try
        {
            await File.WriteAllTextAsync(tempFile, searchCode, ct);
            // The exit status is ignored; each stage decides from whether the word "error" appears
            // in the output, in any case.
            var (_, output) = await RunLakeEnvLeanAsync(tempFile, projectPath, ct);
            
            // Check if the lemma was found (no error means it exists)
            if (!output.Contains("error", StringComparison.OrdinalIgnoreCase))
            {
                // Parse the output: "identifier : type"
                var colonIdx = output.IndexOf(':');
                // The name is the text before the first colon with any leading @ removed, and the
                // type is the rest up to the first newline, cut to 97 characters plus "..." when
                // over 100. For "Nat.add_comm : ∀ (n m : ℕ), n + m = m + n" that gives name
                // "Nat.add_comm".
                if (colonIdx > 0)
                {
                    var foundName = output[..colonIdx].Trim().TrimStart('@');
                    var foundType = output[(colonIdx + 1)..].Trim();
                    var newlineIdx = foundType.IndexOf('\n');
                    if (newlineIdx > 0) foundType = foundType[..newlineIdx].Trim();
                    if (foundType.Length > 100) foundType = foundType[..97] + "...";

                    lemmas.Add(new LemmaInfo(foundName, foundType));
                }
            }
            
            // Try common naming patterns if exact name not found
            if (lemmas.Count == 0)
            {
                // The list starts with the plain pattern, so that exact name is checked again
                // here, followed by up to three suffixed forms. For "Nat.le_of" the variants are
                // Nat.le_of, Nat.le_of_le, Nat.le_of_lt and Nat.le_of_eq, each costing one Lean
                // run.
                var variants = new List<string> { cleanPattern };
                
                // Add common suffixes
                if (!cleanPattern.EndsWith("_le")) variants.Add(cleanPattern + "_le");
                if (!cleanPattern.EndsWith("_lt")) variants.Add(cleanPattern + "_lt");
                if (!cleanPattern.EndsWith("_eq")) variants.Add(cleanPattern + "_eq");
                
                foreach (var variant in variants.Take(5))
                {
                    var variantCode = $@"
import Mathlib.Tactic
import Mathlib.Data.Finset.Basic
import Mathlib.Data.Finset.Card

#check @{variant}
";
                    await File.WriteAllTextAsync(tempFile, variantCode, ct);
                    var (_, vOutput) = await RunLakeEnvLeanAsync(tempFile, projectPath, ct);
                    // Variants also have to avoid the word "unknown", a stricter test than the
                    // first stage uses.
                    if (!vOutput.Contains("error", StringComparison.OrdinalIgnoreCase) && 
                        !vOutput.Contains("unknown", StringComparison.OrdinalIgnoreCase))
                    {
                        var colonIdx = vOutput.IndexOf(':');
                        if (colonIdx > 0)
                        {
                            var foundName = vOutput[..colonIdx].Trim().TrimStart('@');
                            var foundType = vOutput[(colonIdx + 1)..].Trim();
                            var newlineIdx = foundType.IndexOf('\n');
                            if (newlineIdx > 0) foundType = foundType[..newlineIdx].Trim();
                            if (foundType.Length > 100) foundType = foundType[..97] + "...";
                            
                            // The same lemma can come back from two variants, so names already
                            // collected are not added twice.
                            if (!lemmas.Any(l => l.Name == foundName))
                                lemmas.Add(new LemmaInfo(foundName, foundType));
                        }
                    }
                }
            }
            
            // If still not found, look for suggestions in the #check error output
            // Note: Lean uses friendly names like 'Finset.card_filter_le', NOT canonical names like '_private.Mathlib...'
            if (lemmas.Count == 0)
            {
                // Extract the last component of the pattern (e.g., "card_filter_le" from "Finset.card_filter_le")
                var searchComponent = cleanPattern.Split('.').Last();
                
                // The #check of the cleaned pattern is run once more so that its error text can be
                // searched for name suggestions.
                var suggestCode = $@"
import Mathlib.Tactic
import Mathlib.Data.Finset.Basic
import Mathlib.Data.Finset.Card

#check @{cleanPattern}
";
                await File.WriteAllTextAsync(tempFile, suggestCode, ct);
                var (_, suggestOutput) = await RunLakeEnvLeanAsync(tempFile, projectPath, ct);
                
                // Look for suggestions in the output - try multiple patterns
                var suggestPatterns = new[]
                {
                    @"did you mean[:\s]*['`]?([A-Za-z_][\w\.]*)",
                    @"perhaps you meant[:\s]*['`]?([A-Za-z_][\w\.]*)",
                    @"unknown (?:constant|identifier)[^`]*['`]([A-Za-z_][\w\.]*)",
                };
                
                // Every pattern is applied to the same output, and matches from all three are
                // handled in order. Each group captures a dotted identifier, optionally after a
                // quote or backtick.
                foreach (var pat in suggestPatterns)
                {
                    var suggestions = Regex.Matches(suggestOutput, pat, RegexOptions.IgnoreCase);
                    foreach (Match sug in suggestions)
                    {
                        // Trailing punctuation picked up from the message is trimmed, so
                        // "Finset.card_filter_le?," becomes "Finset.card_filter_le".
                        var suggestion = sug.Groups[1].Value.Trim().TrimEnd('?', ',', '.');
                        if (string.IsNullOrEmpty(suggestion)) continue;
                        // Check if suggestion contains our search component (case-insensitive)
                        if (!suggestion.Contains(searchComponent, StringComparison.OrdinalIgnoreCase)) continue;
                        // Only suggestions containing the last dotted component of the pattern are
                        // kept, such as "card_filter_le" for "Finset.card_filter_le", compared
                        // without regard to case; repeats are skipped here.
                        if (lemmas.Any(l => l.Name == suggestion)) continue;
                
                        // Get type of suggested lemma
                        var typeCode = $@"
import Mathlib.Tactic
import Mathlib.Data.Finset.Basic
import Mathlib.Data.Finset.Card

#check @{suggestion}
";
                        // Each kept suggestion costs one more Lean run to fetch its type.
                        await File.WriteAllTextAsync(tempFile, typeCode, ct);
                        var (_, typeOutput) = await RunLakeEnvLeanAsync(tempFile, projectPath, ct);
                        
                        var typeStr = "";
                        if (!typeOutput.Contains("error", StringComparison.OrdinalIgnoreCase))
                        {
                            var colonIdx = typeOutput.IndexOf(':');
                            if (colonIdx > 0)
                            {
                                typeStr = typeOutput[(colonIdx + 1)..].Trim();
                                var newlineIdx = typeStr.IndexOf('\n');
                                if (newlineIdx > 0) typeStr = typeStr[..newlineIdx].Trim();
                                if (typeStr.Length > 100) typeStr = typeStr[..97] + "...";
                            }
                        }
                        
                        // A suggestion whose #check failed or gave no colon leaves typeStr empty
                        // and is dropped, so every returned lemma has a type.
                        if (!string.IsNullOrEmpty(typeStr))
                            lemmas.Add(new LemmaInfo(suggestion, typeStr));
                    }
                }
            }

            // Last resort: try #eval to search the environment directly
            if (lemmas.Count == 0)
            {
                // Backslashes are doubled before quotes are escaped, so the backslashes added for
                // quotes are not doubled again; a"b becomes a\"b inside the Lean string literal.
                var patternStr = cleanPattern.Replace("\\", "\\\\").Replace("\"", "\\\"");
                // In this verbatim interpolated string, doubled quotes produce single quotes and
                // doubled braces produce single braces, so Lean sees its own s! interpolation. The
                // Lean code stops printing after 20 names and prints each hit as
                // LEMMA:name|||type, with types over 80 characters cut to 77 plus "...".
                var evalCode = $@"
import Mathlib.Tactic
import Mathlib.Data.Finset.Basic
import Mathlib.Data.Finset.Card
import Mathlib.Data.Finset.Lattice

open Lean Meta in
#eval show MetaM Unit from do
  let env ← getEnv
  let pattern := ""{patternStr}""
  let mut count := 0
  env.constants.forM fun name info => do
    if count >= 20 then return
    -- Skip internal names (match_*, go*, proof_*, _private, _root_, _hyg, auxLemma, etc.)
    let nameStr := name.toString
    if nameStr.startsWith ""_"" then return
    if nameStr.containsSubstr "".match_"" then return
    if nameStr.containsSubstr "".go"" then return
    if nameStr.containsSubstr "".proof_"" then return
    if nameStr.containsSubstr ""._"" then return
    if nameStr.containsSubstr "".rec"" then return
    if nameStr.containsSubstr "".mk"" then return
    if nameStr.containsSubstr ""instDecidable"" then return
    if nameStr.containsSubstr ""._auxLemma"" then return
    if not (nameStr.containsSubstr pattern) then return
    let typeStr ← try
      let fmt ← ppExpr info.type
      pure (toString fmt)
    catch _ => pure ""(type error)""
    -- Skip entries with type errors
    if typeStr == ""(type error)"" then return
    let shortType := if typeStr.length > 80 then typeStr.take 77 ++ ""..."" else typeStr
    IO.println s!""LEMMA:{{nameStr}}|||{{shortType}}""
    count := count + 1
";
                await File.WriteAllTextAsync(tempFile, evalCode, ct);
                var (_, evalOutput) = await RunLakeEnvLeanAsync(tempFile, projectPath, ct);
                
                // Parse #eval output for LEMMA: prefixed lines
                foreach (var line in evalOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    // Lines are trimmed first, so a LEMMA: line printed with leading spaces is
                    // still recognised.
                    var trimmed = line.Trim();
                    if (trimmed.StartsWith("LEMMA:"))
                    {
                        // Skips the six-character prefix and splits only at the first "|||", so a
                        // type containing that sequence stays whole. "LEMMA:Nat.foo|||ℕ → ℕ" gives
                        // name "Nat.foo" and type "ℕ → ℕ".
                        var parts = trimmed[6..].Split("|||", 2);
                        if (parts.Length == 2)
                        {
                            var name = parts[0].Trim();
                            var typeStr = parts[1].Trim();
                            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(typeStr) && 
                                typeStr != "(type error)" && !lemmas.Any(l => l.Name == name))
                                lemmas.Add(new LemmaInfo(name, typeStr));
                        }
                    }
                }
            }
            
            // Success is true even with an empty list; only a missing project or an exception
            // gives false. maxResults is applied after all stages have run.
            return new LemmaSearchResult(true, lemmas.Take(maxResults).ToList(), 
                lemmas.Count == 0 ? "No lemmas found. Try a different pattern or check spelling." : null);
        }
        catch (Exception ex)
        {
            // Any exception, including a cancelled file write, ends the search with its message
            // and no partial lemmas.
            return new LemmaSearchResult(false, new List<LemmaInfo>(), ex.Message);
        }
        finally
        {
            // The single temporary file shared by all stages is removed once, here, whichever
            // stage ended the search.
            if (File.Exists(tempFile))
            {
                try { File.Delete(tempFile); } catch { }
            }
        }
    }

    /// <summary>
    /// Search Mathlib for lemmas by type signature (reverse lookup)
    /// </summary>
    public async Task<LemmaSearchResult> SearchLemmasByTypeAsync(string typeSignature, int maxResults = 20, CancellationToken ct = default)
    {
        var projectPath = _mathlibService.GetActiveProjectPath();
        if (projectPath == null)
            return new LemmaSearchResult(false, new List<LemmaInfo>(), "No active Mathlib project. Use lean_mathlib action='setup' first.");

        // Every lemma found by exact?, apply? or rw? below is stored with the queried signature as
        // its type, not the lemma's own statement; only the final environment scan records real
        // types.
        var lemmas = new List<LemmaInfo>();
        
        // Create a code snippet that uses exact? to find matching lemmas - NO leading spaces!
        var searchCode = $@"
import Mathlib.Tactic
import Mathlib.Data.Nat.Basic
import Mathlib.Data.Finset.Basic
import Mathlib.Algebra.Group.Basic

example : {typeSignature} := by
  exact?
";
        
        // Placed in the project root so the Mathlib imports resolve; all stages below reuse and
        // overwrite it.
        var tempFile = Path.Combine(projectPath, $"_type_search_{Guid.NewGuid():N}.lean");
        
        try
        {
            await File.WriteAllTextAsync(tempFile, searchCode, ct);
            // The exit status is ignored; a found lemma is recognised only by the suggestion text
            // in the output.
            var (_, output) = await RunLakeEnvLeanAsync(tempFile, projectPath, ct);
            
            // Try to find exact match first: "exact lemma" or "exact lemma args..."
            // Lean 4 formats: Try this: exact Nat.add_comm
            //                 Try this: exact?\n  exact Nat.add_comm
            //                 Try this: [apply] exact Nat.add_comm
            var exactPatterns = new[]
            {
                @"Try this:\s*exact\s+(@?[\w\.]+)",           // Simple inline
                @"Try this:\s*\n\s*exact\s+(@?[\w\.]+)",       // Multiline with spaces
                @"Try this:\s*\n\s*\[apply\]\s*exact\s+(@?[\w\.]+)", // With [apply] prefix
                @"exact\s+(@?[\w\.]+)\s+closes",               // Alternative format
                @"suggestion:\s*exact\s+(@?[\w\.]+)",          // Suggestion format
                @"(?:^|\n)\s*exact\s+(@?[\w\.]+)\s*(?:_|$|\n)", // Bare exact suggestion
            };
            
            // All six patterns run over the whole output and their hits are combined, with
            // duplicates skipped by name. Multiline lets ^ and $ in the last pattern work per
            // line.
            foreach (var pattern in exactPatterns)
            {
                foreach (Match exactMatch in Regex.Matches(output, pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline))
                {
                    // A leading @ is removed, names shorter than two characters and the words fun,
                    // by, do and rfl are skipped. "Try this: exact Nat.add_comm" yields
                    // "Nat.add_comm".
                    var lemmaName = exactMatch.Groups[1].Value.Trim().TrimStart('@');
                    // Skip if it's a common false positive
                    if (!string.IsNullOrEmpty(lemmaName) && lemmaName.Length >= 2 && 
                        !lemmaName.Equals("fun") && !lemmaName.Equals("by") && !lemmaName.Equals("do") &&
                        !lemmaName.Equals("rfl") && !lemmas.Any(l => l.Name == lemmaName))
                    {
                        lemmas.Add(new LemmaInfo(lemmaName, typeSignature));
                    }
                }
            }
            
            // Also look for apply suggestions
            if (lemmas.Count == 0)
            {
                // The apply? run happens only when exact? produced no usable name, so each stage
                // costs a Lean run only on a miss.
                var applySearchCode = $@"
import Mathlib.Tactic
import Mathlib.Data.Nat.Basic
import Mathlib.Data.Finset.Basic
import Mathlib.Algebra.Group.Basic

example : {typeSignature} := by
  apply?
";
                await File.WriteAllTextAsync(tempFile, applySearchCode, ct);
                var (_, applyOutput) = await RunLakeEnvLeanAsync(tempFile, projectPath, ct);
                
                // Same multi-format approach for apply
                // Lean 4 formats: Try this: apply Nat.succ_inj.mpr
                //                 Try this: apply?\n  apply Nat.succ_inj.mpr
                foreach (var pattern in new[] { 
                    @"Try this:\s*(?:apply|exact)\s+(@?[\w\.]+)",  
                    @"Try this:\s*\n\s*(?:apply|exact)\s+(@?[\w\.]+)",
                    @"Try this:\s*\n\s*\[apply\]\s*(?:apply|exact)\s+(@?[\w\.]+)",
                    @"(?:apply|exact)\s+(@?[\w\.]+)\s+closes"
                })
                {
                    // These patterns also accept "exact" after "Try this:", since apply? output
                    // can offer exact forms.
                    foreach (Match applyMatch in Regex.Matches(applyOutput, pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline))
                    {
                        var lemmaName = applyMatch.Groups[1].Value.Trim().TrimStart('@');
                        if (!string.IsNullOrEmpty(lemmaName) && lemmaName.Length >= 2 && 
                            !lemmaName.Equals("fun") && !lemmaName.Equals("by") && !lemmaName.Equals("do") &&
                            !lemmaName.Equals("rfl") && !lemmas.Any(l => l.Name == lemmaName))
                        {
                            lemmas.Add(new LemmaInfo(lemmaName, typeSignature));
                        }
                    }
                }
            }
            
            // Also try rw suggestions for equalities
            if (lemmas.Count == 0 && typeSignature.Contains("="))
            {
                // rw? is tried only for signatures containing "=" and only after both earlier
                // stages found nothing.
                var rwSearchCode = $@"
import Mathlib.Tactic
import Mathlib.Data.Nat.Basic
import Mathlib.Algebra.Group.Basic

example : {typeSignature} := by
  rw?
";
                await File.WriteAllTextAsync(tempFile, rwSearchCode, ct);
                var (_, rwOutput) = await RunLakeEnvLeanAsync(tempFile, projectPath, ct);
                
                var rwPattern = @"Try this:\s*rw\s*\[([^\]]+)\]";
                // "Try this: rw [Nat.add_comm, Nat.mul_comm]" yields two names. Each entry is kept
                // as written after trimming, including any leading ← arrow.
                foreach (Match rwMatch in Regex.Matches(rwOutput, rwPattern))
                {
                    var lemmasStr = rwMatch.Groups[1].Value;
                    foreach (var lemma in lemmasStr.Split(',').Select(l => l.Trim()).Where(l => !string.IsNullOrEmpty(l)))
                    {
                        if (!lemmas.Any(l => l.Name == lemma))
                            lemmas.Add(new LemmaInfo(lemma, typeSignature));
                    }
                }
            }
            
            // Last resort: use #eval to search environment directly
            if (lemmas.Count == 0)
            {
                // Parse the type signature to extract key components for matching
                // e.g., "Finset.card (insert a s) ≤ s.card + 1" -> search for constants containing "card" and "insert"
                var typeNormalized = typeSignature.Replace("Nat", "ℕ").Replace("->", "→").Replace(" ", "");
                // The raw signature is escaped for a Lean string literal, backslashes first, then
                // quotes, so it can be compared by substring inside the Lean code.
                var targetTypeStr = typeSignature.Replace("\\", "\\\\").Replace("\"", "\\\"");
                // The normalised form writes Nat as ℕ and -> as → and removes all spaces; "a ->
                // Nat" becomes "a→ℕ", matching Lean's pretty-printed types once their spaces are
                // removed too.
                var typeStrEscaped = typeNormalized.Replace("\\", "\\\\").Replace("\"", "\\\"");
                
                // The Lean scan tries three tests per constant in order: normalised equality, raw
                // substring, then normalised substring. It stops at 25 printed results, and the
                // two partial tests print only while fewer than 20 have been printed. Doubled
                // quotes and braces in this verbatim interpolated string become single ones in the
                // Lean code.
                var evalCode = $@"
import Mathlib.Tactic
import Mathlib.Data.Finset.Basic
import Mathlib.Data.Nat.Basic

open Lean Meta in
#eval show MetaM Unit from do
  let env ← getEnv
  let targetTypeStr := ""{targetTypeStr}""
  let targetNormalized := ""{typeStrEscaped}""
  let countRef ← IO.mkRef (0 : Nat)
  
  -- Iterate using forM with IO.Ref for count
  env.constants.forM fun name info => do
    let c ← countRef.get
    if c >= 25 then return
    -- Skip internal names
    let nameStr := name.toString
    if nameStr.startsWith ""_"" then return
    if nameStr.containsSubstr "".match_"" then return
    if nameStr.containsSubstr "".go"" then return
    if nameStr.containsSubstr "".proof_"" then return
    if nameStr.containsSubstr ""._"" then return
    if nameStr.containsSubstr "".rec"" then return
    if nameStr.containsSubstr "".mk"" then return
    if nameStr.containsSubstr ""instDecidable"" then return
    if nameStr.containsSubstr ""._auxLemma"" then return
    
    let typeStr ← try
      let fmt ← ppExpr info.type
      pure (toString fmt)
    catch _ => pure """"
    
    if typeStr.isEmpty then return
    
    -- Normalize for comparison (remove spaces)
    let typeNormalized := typeStr.replace "" "" """"
    
    -- Check for exact match (normalized)
    if typeNormalized == targetNormalized then
      IO.println s!""FOUND:{{nameStr}}|||{{typeStr}}""
      countRef.modify (· + 1)
    -- Check for partial match
    else if typeStr.containsSubstr targetTypeStr then
      let c2 ← countRef.get
      if c2 < 20 then
        IO.println s!""FOUND:{{nameStr}}|||{{typeStr}}""
        countRef.modify (· + 1)
    else if typeNormalized.containsSubstr targetNormalized then
      let c3 ← countRef.get
      if c3 < 20 then
        IO.println s!""FOUND:{{nameStr}}|||{{typeStr}}""
        countRef.modify (· + 1)
";
                
                await File.WriteAllTextAsync(tempFile, evalCode, ct);
                var (_, evalOutput) = await RunLakeEnvLeanAsync(tempFile, projectPath, ct);
                
                foreach (var line in evalOutput.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    // Lines are trimmed first, so indented FOUND: lines still match.
                    var trimmed = line.Trim();
                    if (trimmed.StartsWith("FOUND:"))
                    {
                        // "FOUND:" is also six characters, so the same slice drops the prefix, and
                        // only the first "|||" splits name from type.
                        var parts = trimmed[6..].Split("|||", 2);
                        if (parts.Length == 2)
                        {
                            var name = parts[0].Trim();
                            var typeStr = parts[1].Trim();
                            if (!string.IsNullOrEmpty(name) && !lemmas.Any(l => l.Name == name))
                                lemmas.Add(new LemmaInfo(name, typeStr));
                        }
                    }
                }
            }
            
            // Unlike the name search, Success here is true only when at least one lemma was found.
            return new LemmaSearchResult(lemmas.Count > 0, lemmas.Take(maxResults).ToList(),
                lemmas.Count == 0 ? "No matching lemmas found. Try a simpler type or check imports." : null);
        }
        catch (Exception ex)
        {
            return new LemmaSearchResult(false, new List<LemmaInfo>(), ex.Message);
        }
        finally
        {
            if (File.Exists(tempFile))
            {
                try { File.Delete(tempFile); } catch { }
            }
        }
    }

    /// <summary>
    /// Try to automatically fill a sorry with common tactics
    /// </summary>
    public async Task<FillSorryResult> FillSorryAsync(string filePath, int line, CancellationToken ct = default)
    {
        if (!File.Exists(filePath))
            return new FillSorryResult(false, null, new List<TacticAttempt>(), null, $"File not found: {filePath}");

        // The active Mathlib project is preferred over the file's own Lake project;
        // FindLakeProject itself falls back to the active project, so a null here means neither
        // exists.
        var projectPath = _mathlibService.GetActiveProjectPath() ?? FindLakeProject(filePath);
        if (projectPath == null)
            return new FillSorryResult(false, null, new List<TacticAttempt>(), null, "No Lake project found. Requires a Mathlib project for advanced tactics.");

        var content = await File.ReadAllLinesAsync(filePath, ct);
        // The line number is 1-based, as in GetGoalAtAsync, and checked before any Lean run.
        if (line < 1 || line > content.Length)
            return new FillSorryResult(false, null, new List<TacticAttempt>(), null, $"Line {line} out of range (file has {content.Length} lines)");
        // The unchanged file would compile, and the first tactic would seem to have filled it.
        if (!content[line - 1].Contains("sorry"))
            return new FillSorryResult(false, null, new List<TacticAttempt>(), null, $"Line {line} holds no sorry");

        // Get goal state first
        var goalState = await GetGoalAtAsync(filePath, line, ct);

        // Ordered by likelihood of success on competition problems
        // Modern Mathlib: simp_all can finish trivial goals, so it's listed first
        var tacticsToTry = new[]
        {
            "simp_all +decide +locals",  // Aggressive: often closes goals with hypothesis rewriting
            "simp +locals",              // Standard simplification with locals
            "aesop",                     // Strong general automation
            "omega",                     // Linear arithmetic over ℕ/ℤ
            "exact?",                    // Library search for exact term
            "apply?",                    // Library search for applicable lemma
            "linarith",                  // Linear arithmetic
            "decide",                    // Decidable goals (finite cases)
            "trivial",                   // Trivial goals
            "rfl",                       // Reflexivity
            "ring",                      // Ring normalization
            "norm_num",                  // Numeric normalization
            "nlinarith",                 // Nonlinear arithmetic
            "grind +locals",             // Powerful decision procedure
            "native_decide",             // Fast decide for small types
        };

        // Each attempt is appended in order, so the result shows exactly which tactics ran before
        // one succeeded or the list ran out. The goal state fetched above costs one extra Lean run
        // and is only passed through to the result.
        var triedTactics = new List<TacticAttempt>();
        string? successfulTactic = null;
        // Every attempt starts from this copy of the unchanged file, so a failed tactic's edit
        // never carries into the next attempt.
        var originalLines = content.ToArray();

        foreach (var tactic in tacticsToTry)
        {
            // Cancellation is checked only between tactics; the loop then ends and the attempts
            // made so far are returned.
            if (ct.IsCancellationRequested) break;

            // Replace sorry with tactic
            var modifiedLines = originalLines.ToList();
            var lineContent = modifiedLines[line - 1];
            // Every "sorry" on the target line gets the same tactic, so "exact ⟨sorry, sorry⟩"
            // becomes "exact ⟨aesop, aesop⟩" for the aesop attempt; other lines are untouched.
            var newContent = lineContent.Replace("sorry", tactic);
            modifiedLines[line - 1] = newContent;

            // Write to temp file and test
            var tempFile = Path.Combine(Path.GetDirectoryName(filePath)!, $"_fill_{Guid.NewGuid():N}.lean");
            // Each attempt gets a fresh temporary file beside the source, deleted in this
            // iteration's finally block.
            try
            {
                await File.WriteAllLinesAsync(tempFile, modifiedLines, ct);
                var (success, result) = await RunLakeEnvLeanAsync(tempFile, projectPath, ct);

                // Check if success (no errors AND no unsolved goals)
                bool hasUnsolvedGoals = result.Contains("error", StringComparison.OrdinalIgnoreCase) && 
                                        !result.Contains("Try this:", StringComparison.OrdinalIgnoreCase);
                
                // A tactic is accepted when the process exited with code 0 and either no "error"
                // text appears in any case or a "Try this:" line is present. Output "error:
                // unsolved goals" with exit code 1 is rejected on both counts.
                if (success && !hasUnsolvedGoals)
                {
                    // The first accepted tactic ends the search, so the array order decides which
                    // tactic is reported when several would work.
                    successfulTactic = tactic;
                    triedTactics.Add(new TacticAttempt(tactic, true, null));
                    break;
                }
                else
                {
                    // Look for error details
                    var errorMatch = Regex.Match(result, @"error:\s*(.+?)(?=\n|$)");
                    var errorMsg = errorMatch.Success ? errorMatch.Groups[1].Value.Trim() : "Tactic failed";
                    // Only the first "error:" message is kept, and one over 80 characters is cut
                    // to 77 plus "...", so a 100-character message is stored as exactly 80
                    // characters.
                    triedTactics.Add(new TacticAttempt(tactic, false, errorMsg.Length > 80 ? errorMsg[..77] + "..." : errorMsg));
                }
            }
            catch (Exception ex)
            {
                // A failed file write, including one cancelled by the token, is recorded as a
                // failed attempt; the next iteration then sees the cancellation and stops.
                triedTactics.Add(new TacticAttempt(tactic, false, ex.Message));
            }
            finally
            {
                if (File.Exists(tempFile))
                {
                    // Deleting in the loop keeps at most one temporary file from this method on
                    // disk at a time.
                    try { File.Delete(tempFile); } catch { }
                }
            }
        }

        return new FillSorryResult(
            Success: successfulTactic != null,
            SuccessfulTactic: successfulTactic,
            TriedTactics: triedTactics,
            GoalState: goalState.State,
            ErrorMessage: successfulTactic == null ? "No automatic proof found. Goal may require domain-specific reasoning." : null
        );
    }

    /// <summary>
    /// Apply a tactic and observe the resulting goal state
    /// </summary>
    public async Task<RefineGoalResult> RefineGoalAsync(string goal, string tactic, CancellationToken ct = default)
    {
        // Unlike the file-based methods, this works on a bare goal string, so it always needs the
        // active Mathlib project for its imports.
        var projectPath = _mathlibService.GetActiveProjectPath();
        if (projectPath == null)
            return new RefineGoalResult(false, false, new List<GoalInfo>(), "No active Mathlib project. Use lean_mathlib action='setup' first.");

        // Create test code - NO leading spaces! Lean 4 is whitespace-sensitive
        var testCode = $@"
import Mathlib.Tactic

example : {goal} := by
  {tactic}
  trace_state
  sorry
";
        
        // The snippet places the tactic after two spaces on its own line, followed by trace_state
        // and a closing sorry, so the goals left by the tactic are printed.
        var tempFile = Path.Combine(projectPath, $"_refine_{Guid.NewGuid():N}.lean");
        
        // There is no catch here, so exceptions such as a failed file write reach the caller; only
        // the temporary file is still removed.
        try
        {
            await File.WriteAllTextAsync(tempFile, testCode, ct);
            var (success, output) = await RunLakeEnvLeanAsync(tempFile, projectPath, ct);

            // A run that failed without any Lean error (a timeout, or lake not started) shows no goal.
            if (!success && !output.Contains("error:"))
                return new RefineGoalResult(false, false, new List<GoalInfo>(), output);
            
            // Check if tactic failed
            if (output.Contains("unknown tactic", StringComparison.OrdinalIgnoreCase) ||
                output.Contains("tactic failed", StringComparison.OrdinalIgnoreCase))
            {
                // Only the first "error:" message is returned as the reason for the failed tactic.
                var errorMatch = Regex.Match(output, @"error:\s*(.+?)(?=\n|$)");
                return new RefineGoalResult(false, false, new List<GoalInfo>(), 
                    errorMatch.Success ? errorMatch.Groups[1].Value.Trim() : "Tactic failed");
            }
            
            // Check if goal is complete
            if (output.Contains("goals accomplished") || (!output.Contains("⊢") && !output.Contains("sorry")))
            {
                // The tactic counts as finishing the proof when the output says "goals
                // accomplished" or contains neither ⊢ nor "sorry".
                return new RefineGoalResult(true, true, new List<GoalInfo>(), null);
            }
            
            // Parse remaining goals
            var (goals, _) = ParseGoalState(output, 0);
            
            // Any remaining goals come from ParseGoalState, which reads every ⊢ line in the
            // output.
            return new RefineGoalResult(true, false, goals, null);
        }
        finally
        {
            if (File.Exists(tempFile))
            {
                try { File.Delete(tempFile); } catch { }
            }
        }
    }

    /// <summary>
    /// Use Mathlib's library_search to find lemmas that prove the goal
    /// </summary>
    public async Task<LibrarySearchResult> LibrarySearchAsync(string goal, CancellationToken ct = default)
    {
        // An active Mathlib project is required; the goal is compiled inside it with only
        // Mathlib.Tactic imported.
        var projectPath = _mathlibService.GetActiveProjectPath();
        if (projectPath == null)
            return new LibrarySearchResult(false, new List<LemmaInfo>(), "No active Mathlib project. Use lean_mathlib action='setup' first.");

        // NO leading spaces in Lean 4!
        var testCode = $@"
import Mathlib.Tactic

example : {goal} := by
  exact?
";
        
        // Kept in the project root so `lake env lean` resolves the import.
        var tempFile = Path.Combine(projectPath, $"_libsearch_{Guid.NewGuid():N}.lean");
        
        try
        {
            await File.WriteAllTextAsync(tempFile, testCode, ct);
            // The exit status is ignored; results come only from suggestion text.
            var (_, output) = await RunLakeEnvLeanAsync(tempFile, projectPath, ct);
            
            var foundLemmas = new List<LemmaInfo>();
            
            // Parse "exact?" output which looks like:
            // Try this: exact Nat.add_comm n m
            // Try this:
            //   [apply] exact Nat.add_comm n m
            // The pattern needs to handle newlines and multiline format
            var tryThisPattern = @"Try this:\s*((?:exact|apply)[^\n\r]+)";
            // "\s*" after "Try this:" can cross a newline, so a suggestion on the next line is
            // still caught when it starts with exact or apply. "Try this: exact Nat.add_comm n m"
            // gives proof term "exact Nat.add_comm n m" and lemma name "Nat.add_comm".
            foreach (Match match in Regex.Matches(output, tryThisPattern, RegexOptions.IgnoreCase))
            {
                var proofTerm = match.Groups[1].Value.Trim();
                // Extract the lemma name from the proof term
                var lemmaMatch = Regex.Match(proofTerm, @"(?:exact|apply)\s+@?(\S+)");
                var lemmaName = lemmaMatch.Success ? lemmaMatch.Groups[1].Value : proofTerm;
                
                // This first loop adds every hit without a duplicate check; only the bracketed
                // form below is checked against names already found.
                foundLemmas.Add(new LemmaInfo(lemmaName, proofTerm));
            }
            
            // Also handle multiline format with [apply]
            var multilinePattern = @"Try this:\s*(?:\n\s*)?\[(apply|exact)\]\s*((?:exact|apply)[^\n\r]+)";
            // The bracketed "[apply]" or "[exact]" form starts with a bracket, which the first
            // pattern cannot match; here group 2 holds the proof term after the tag.
            foreach (Match match in Regex.Matches(output, multilinePattern, RegexOptions.IgnoreCase | RegexOptions.Multiline))
            {
                var proofTerm = match.Groups[2].Value.Trim();
                var lemmaMatch = Regex.Match(proofTerm, @"(?:exact|apply)\s+@?(\S+)");
                var lemmaName = lemmaMatch.Success ? lemmaMatch.Groups[1].Value : proofTerm;
                
                if (!foundLemmas.Any(l => l.Name == lemmaName))
                    foundLemmas.Add(new LemmaInfo(lemmaName, proofTerm));
            }

            // With no lemmas and a non-blank output, the first 500 characters are returned as a
            // hint; a 1200-character output is cut to 500 and a shorter one is passed whole.
            var errorHint = foundLemmas.Count == 0 && !string.IsNullOrWhiteSpace(output)
                ? $"Raw output: {output[..Math.Min(500, output.Length)]}"
                : null;

            // Success is true exactly when at least one lemma was parsed.
            return new LibrarySearchResult(foundLemmas.Count > 0, foundLemmas, errorHint);
        }
        finally
        {
            if (File.Exists(tempFile))
            {
                try { File.Delete(tempFile); } catch { }
            }
        }
    }

    /// <summary>
    /// Get a detailed trace of simp normalization steps
    /// </summary>
    public async Task<SimpTraceResult> SimpTraceAsync(string goal, string[]? lemmas, CancellationToken ct = default)
    {
        var projectPath = _mathlibService.GetActiveProjectPath();
        if (projectPath == null)
            return new SimpTraceResult(false, new List<SimpStep>(), null, "No active Mathlib project. Use lean_mathlib action='setup' first.");

        var lemmaStr = lemmas?.Length > 0 ? $"[{string.Join(", ", lemmas)}]" : "";
        // With lemmas ["foo", "bar"] the call is "simp only [foo, bar]"; a null or empty array
        // gives plain "simp" with the default simp set.
        var simpCall = lemmas?.Length > 0 ? $"simp only {lemmaStr}" : "simp";
        
        // NO leading spaces in Lean 4!
        var testCode = $@"
import Mathlib.Tactic

set_option trace.Meta.Tactic.simp true in
example : {goal} := by
  {simpCall}
";
        
        // Placed in the project root so the Mathlib import resolves under `lake env lean`.
        var tempFile = Path.Combine(projectPath, $"_simptrace_{Guid.NewGuid():N}.lean");
        
        try
        {
            await File.WriteAllTextAsync(tempFile, testCode, ct);
            var (ran, output) = await RunLakeEnvLeanAsync(tempFile, projectPath, ct);
            
            // Parse simp trace output
            var steps = new List<SimpStep>();
            // Each trace line of the form "[Meta.Tactic.simp…] before ==> after" gives one step;
            // "[Meta.Tactic.simp.rewrite] a + 0 ==> a" gives before "a + 0" and after "a".
            var tracePattern = @"\[Meta\.Tactic\.simp[^\]]*\]\s*(.+?)\s*==>\s*(.+?)(?=\n|$)";
            
            foreach (Match match in Regex.Matches(output, tracePattern))
            {
                var before = match.Groups[1].Value.Trim();
                var after = match.Groups[2].Value.Trim();
                
                // Extract lemma name if present
                var lemmaMatch = Regex.Match(before, @"@?(\w+(?:\.\w+)*)");
                // The lemma name is the first dotted word in the before text with any @ dropped;
                // before "@Nat.add_zero n" gives "Nat.add_zero", and text with no word at all
                // gives "unknown".
                var lemmaUsed = lemmaMatch.Success ? lemmaMatch.Groups[1].Value : "unknown";
                
                steps.Add(new SimpStep(lemmaUsed, before, after));
            }
            
            // Check if simp closed the goal
            string? finalResult = null;
            // "goals accomplished" takes precedence; otherwise only the first ⊢ line is reported
            // as the remaining goal.
            if (output.Contains("goals accomplished"))
            {
                finalResult = "✅ Proof complete";
            }
            else if (output.Contains("⊢"))
            {
                // Find remaining goal
                var goalRemainingMatch = Regex.Match(output, @"⊢\s*(.+?)(?=\n|$)");
                if (goalRemainingMatch.Success)
                    finalResult = "⊢ " + goalRemainingMatch.Groups[1].Value.Trim();
            }
            
            // Success means a run that ended cleanly, with no "error" anywhere in the output, in
            // any case.
            var isSuccess = ran && !output.Contains("error", StringComparison.OrdinalIgnoreCase);
            // Any failure, whether a timeout, an unclosed goal or another error, gets the same
            // message; the steps parsed so far are still returned.
            var errorMessage = isSuccess 
                ? null
                : "Simp failed to close the goal";
            
            return new SimpTraceResult(isSuccess, steps, finalResult, errorMessage);
        }
        finally
        {
            if (File.Exists(tempFile))
            {
                try { File.Delete(tempFile); } catch { }
            }
        }
    }

    /// <summary>
    /// Suggest unused imports that can be removed using lake shake
    /// </summary>
    public async Task<OptimizeImportsResult> OptimizeImportsAsync(string filePath, CancellationToken ct = default)
    {
        if (!File.Exists(filePath))
            return new OptimizeImportsResult(false, new List<string>(), $"File not found: {filePath}");

        // FindLakeProject may return the active Mathlib project when no lakefile is found above
        // the file, so `lake shake` can run in that project instead.
        var projectRoot = FindLakeProject(filePath);
        if (projectRoot == null)
            return new OptimizeImportsResult(false, new List<string>(), "No Lake project found. `lake shake` requires a Lake project.");

        try
        {
            // `lake shake --dry-run` runs over the whole project in projectRoot; narrowing to this
            // file happens only when the output is parsed below.
            var psi = new ProcessStartInfo
            {
                FileName = "lake",
                Arguments = "shake --dry-run",
                WorkingDirectory = projectRoot,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            using var process = Process.Start(psi);
            // A null process means nothing was started, so there is no output to parse.
            if (process == null)
                return new OptimizeImportsResult(false, new List<string>(), "Failed to start lake shake");

            // Use configurable timeout (default 180s, configurable via LEAN_ANALYSIS_TIMEOUT_SECONDS)
            using var timeoutCts = new CancellationTokenSource(_analysisTimeout);
            // Either caller cancellation or the configured timeout cancels the linked token, which
            // both stops the reads and kills the child through the registration below.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
            // A cancelled or timed-out run stops the child too; both streams are read at once, so
            // neither pipe fills while the other is awaited.
            using var stopChild = linkedCts.Token.Register(() => { try { process.Kill(entireProcessTree: true); } catch { } });

            var stdoutTask = process.StandardOutput.ReadToEndAsync(linkedCts.Token);
            var stderr = await process.StandardError.ReadToEndAsync(linkedCts.Token);
            var stdout = await stdoutTask;
            // The exit code is not checked; any run that finishes within the time limit reports
            // Success, even with nothing parsed.
            await process.WaitForExitAsync(linkedCts.Token);

            // stdout and stderr are joined so the patterns below see messages from either stream.
            var output = stdout + "\n" + stderr;
            var removedImports = new List<string>();

            // Parse lake shake output
            // Look for lines like: "Remove unused import `Mathlib.X` in `yourFile.lean`"
            // or: "Unused import in yourFile.lean: Mathlib.X"
            var fileName = Path.GetFileName(filePath);
            // Tied to this file's name: "Unused import in Foo.lean: Mathlib.X" yields "Mathlib.X".
            // \S+ keeps any quoting characters attached to the name.
            var filePattern = @"(?:Unused|Remove)\s+(?:import\s+)?in\s+.*" + Regex.Escape(fileName) + @".*:\s*(\S+)";
            // Not tied to any file, so a "Remove import Mathlib.Y" line about any file in the
            // project is also added, as "Mathlib.Y".
            var importPattern = @"(?:Unused|Remove)\s+import\s+(\S+)";

            foreach (Match match in Regex.Matches(output, filePattern, RegexOptions.IgnoreCase))
            {
                removedImports.Add(match.Groups[1].Value);
            }

            foreach (Match match in Regex.Matches(output, importPattern, RegexOptions.IgnoreCase))
            {
                var import = match.Groups[1].Value;
                // Both patterns can match the same line, so a name already taken by the file
                // pattern is not added twice.
                if (!removedImports.Contains(import))
                    removedImports.Add(import);
            }

            return new OptimizeImportsResult(true, removedImports, null);
        }
        catch (Exception ex)
        {
            // Timeouts and cancellations end up here as well, because the reads and the wait throw
            // on the cancelled token.
            return new OptimizeImportsResult(false, new List<string>(), ex.Message);
        }
    }

    /// <summary>
    /// Analyze the dependency closure of a file
    /// </summary>
    public async Task<ImportAnalysisResult> ImportAnalysisAsync(string filePath, CancellationToken ct = default)
    {
        if (!File.Exists(filePath))
            return new ImportAnalysisResult(false, new List<string>(), new List<string>(), $"File not found: {filePath}");

        try
        {
            var content = await File.ReadAllLinesAsync(filePath, ct);
            var directImports = new List<string>();

            // Import lines are picked up wherever they appear, and \S+ takes only the first
            // module, so "import A B" lists just A.
            foreach (var line in content)
            {
                var match = Regex.Match(line, @"^\s*import\s+(\S+)");
                if (match.Success)
                    directImports.Add(match.Groups[1].Value);
            }

            // Try to get transitive imports using lake
            var transitiveImports = new List<string>();
            // Transitive imports are attempted only when a project root is found; otherwise the
            // result holds direct imports only, still with Success true.
            var projectRoot = FindLakeProject(filePath);
            
            if (projectRoot != null)
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "lake",
                    WorkingDirectory = projectRoot,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8
                };
                psi.ArgumentList.Add("env");
                psi.ArgumentList.Add("lean");
                psi.ArgumentList.Add("--deps");
                psi.ArgumentList.Add(filePath);

                using var process = Process.Start(psi);
                // If the process could not be started, the transitive list stays empty and the
                // result still reports Success.
                if (process != null)
                {
                    // A fixed 30-second limit, independent of LEAN_ANALYSIS_TIMEOUT_SECONDS.
                    using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
                    // As in the other runs: the child stops with the run, and stderr is drained
                    // so that it cannot fill and block the child.
                    using var stopChild = linkedCts.Token.Register(() => { try { process.Kill(entireProcessTree: true); } catch { } });
                    var stderrTask = process.StandardError.ReadToEndAsync(linkedCts.Token);

                    var stdout = await process.StandardOutput.ReadToEndAsync(linkedCts.Token);
                    // stderr is only drained, never inspected, and the exit code is not checked;
                    // only stdout lines become dependencies.
                    await stderrTask;
                    await process.WaitForExitAsync(linkedCts.Token);

                    // Lake --deps outputs each dependency on its own line (not space-separated)
                    foreach (var dep in stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Lines are compared to the direct imports by exact text after trimming;
                        // any line that differs in form from an import name stays in the
                        // transitive list.
                        var trimmedDep = dep.Trim();
                        if (!string.IsNullOrEmpty(trimmedDep) && !directImports.Contains(trimmedDep))
                            transitiveImports.Add(trimmedDep);
                    }
                }
            }

            return new ImportAnalysisResult(true, directImports, transitiveImports, null);
        }
        catch (Exception ex)
        {
            // Any exception, including a timeout during the lake run, discards the direct imports
            // as well and returns empty lists.
            return new ImportAnalysisResult(false, new List<string>(), new List<string>(), ex.Message);
        }
    }

    /// <summary>
    /// Audit the axioms used by theorems in a file
    /// </summary>
    public async Task<AxiomAuditResult> AuditAxiomsAsync(string filePath, string? theoremName = null, bool warnOnClassical = true, bool warnOnCustom = true, CancellationToken ct = default)
    {
        if (!File.Exists(filePath))
            return new AxiomAuditResult(false, new List<AxiomInfo>(), new List<AxiomInfo>(), new List<string>(), theoremName, $"File not found: {filePath}");

        // A null path here means no project at all, and the audit then runs with plain `lean`.
        var projectPath = _mathlibService.GetActiveProjectPath() ?? FindLakeProject(filePath);

        // Known standard axioms in Lean 4/Mathlib ecosystem and their descriptions
        var standardAxiomDescriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // Core Lean 4 axioms
            ["propext"] = "Propositional extensionality - equivalent propositions are equal",
            ["Quot.sound"] = "Quotient soundness - related elements have equal quotients",
            ["Classical.choice"] = "Axiom of choice - allows non-constructive existence proofs",
            ["Classical.em"] = "Excluded middle - every proposition is true or false",
            ["Classical.propDecidable"] = "Decidability via classical logic",
            ["funext"] = "Function extensionality - pointwise equal functions are equal",
            
            // Mathlib/Lean extensions (safe)
            ["Lean.ofScientific"] = "Scientific notation for numbers (implementation detail)",
            
            // DANGEROUS - sorry axiom means unproven!
            ["sorryAx"] = "⚠️ SORRY AXIOM - proof incomplete!"
        };

        // The standard and custom lists are filled across all audited theorems, each axiom
        // recorded once; DangerousAxioms collects names and one extra sorry note.
        var standardAxioms = new List<AxiomInfo>();
        var customAxioms = new List<AxiomInfo>();
        var dangerousAxioms = new List<string>();
        var theorems = new List<string>();

        // Find theorems in the file
        if (string.IsNullOrEmpty(theoremName))
        {
            // Auto-detect theorems
            var namespaces = new Stack<string>();
            // The namespace stack is kept so each theorem can be audited by its full name after
            // its namespace closes.
            foreach (var line in await File.ReadAllLinesAsync(filePath, ct))
            {
                // Each theorem is audited by its full name, which still holds after its namespace
                // is closed. Sections and mutual blocks add no prefix; `end` closes the latest.
                var scope = Regex.Match(line, @"^\s*(?:namespace\s+(\S+)|(?:noncomputable\s+)?section\b|mutual\b|end\b)");
                // For "  end Foo" the match is "  end", which trims to "end", and the latest scope
                // is popped; popping an empty stack does nothing. A section or mutual block pushes
                // an empty entry so that its end pops it, not an enclosing namespace.
                if (scope.Success && scope.Value.TrimStart() == "end")
                    namespaces.TryPop(out _);
                else if (scope.Success)
                    namespaces.Push(scope.Groups[1].Value);

                // Only theorem and lemma names are audited. Names may include primes, such as
                // foo', and dots, such as Nat.foo.
                var match = Regex.Match(line, @"^\s*(theorem|lemma)\s+([a-zA-Z_][a-zA-Z0-9_'.]*)");
                if (match.Success)
                    theorems.Add(string.Join(".", namespaces.Reverse().Where(n => n != "").Append(match.Groups[2].Value)));
            }
            
            // A file with no theorem or lemma lines succeeds with empty lists and an explanatory
            // message, without running Lean.
            if (theorems.Count == 0)
            {
                return new AxiomAuditResult(true, new List<AxiomInfo>(), new List<AxiomInfo>(), new List<string>(), null, 
                    "No theorems found in file to audit.");
            }
        }
        else
        {
            // A name given by the caller is used exactly as given, with no namespace prefix added.
            theorems.Add(theoremName);
        }

        // Create audit code with #print axioms - use top-level commands, not inside namespace
        var tempFile = Path.Combine(Path.GetDirectoryName(filePath)!, $"_axiom_check_{Guid.NewGuid():N}.lean");
        
        try
        {
            // The whole source is copied and the #print commands are appended after its last line,
            // outside any namespace, which is why full names were built above.
            var auditCode = new StringBuilder(await File.ReadAllTextAsync(filePath, ct));
            auditCode.AppendLine();
            auditCode.AppendLine("-- Axiom audit commands");
            
            foreach (var theorem in theorems)
            {
                // One #print axioms command per theorem, all in one file, so a single Lean run
                // covers the whole audit.
                auditCode.AppendLine($"#print axioms {theorem}");
            }

            await File.WriteAllTextAsync(tempFile, auditCode.ToString(), ct);
            
            // Use lake env lean if we have a project, otherwise lean directly
            string output;
            bool ran;
            // lake env lean is used whenever any project path was found, otherwise plain lean.
            if (projectPath != null)
            {
                (ran, output) = await RunLakeEnvLeanAsync(tempFile, projectPath, ct);
            }
            else
            {
                (ran, output) = await RunLeanAsync(tempFile, ct);
            }

            // A run that failed without any Lean error (a timeout, or Lean or lake not started)
            // audited nothing.
            if (!ran && !output.Contains("error:"))
                return new AxiomAuditResult(false, new List<AxiomInfo>(), new List<AxiomInfo>(), new List<string>(), theoremName, output);

            // Parse #print axioms output
            // Format: 'theorem_name' depends on axioms: [axiom1, axiom2, ...]
            // The output can span multiple lines, so we need to handle that
            var axiomPattern = @"'(\S+?)'\s+depends on axioms?:\s*\[(.*?)\]";
            
            // Singleline lets the bracketed list span lines; the lazy list stops at the first
            // closing bracket. "'Foo.bar' depends on axioms: [propext, Classical.choice]" gives
            // theorem Foo.bar with axioms propext and Classical.choice.
            foreach (Match match in Regex.Matches(output, axiomPattern, RegexOptions.Singleline))
            {
                var theoremDep = match.Groups[1].Value;
                var axiomsStr = match.Groups[2].Value;
                
                // Split by comma and clean up (also handle newlines in multiline output)
                foreach (var axiom in axiomsStr.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(a => a.Trim()).ToList())
                {
                    // Splitting with RemoveEmptyEntries can still leave entries that are only
                    // whitespace, which are empty after Trim and are skipped here.
                    if (string.IsNullOrEmpty(axiom)) continue;
                    
                    // Clean any newlines from the axiom name
                    var cleanAxiom = axiom.Trim().Replace("\n", "").Replace("\r", "");
                    
                    // The dictionary lookup ignores case, while the Classical. and Quot. prefix
                    // tests are case-sensitive. sorryAx is in the dictionary, so it lands among
                    // the standard axioms with its warning description; it is flagged separately
                    // below.
                    if (standardAxiomDescriptions.ContainsKey(cleanAxiom) || 
                        cleanAxiom.StartsWith("Classical.") ||
                        cleanAxiom.StartsWith("Quot.") ||
                        cleanAxiom == "propext" || cleanAxiom == "funext")
                    {
                        var desc = standardAxiomDescriptions.GetValueOrDefault(cleanAxiom, "Standard Lean/Mathlib axiom");
                        // An axiom used by several theorems is recorded once, with the description
                        // found on its first occurrence.
                        if (!standardAxioms.Any(a => a.Name == cleanAxiom))
                        {
                            standardAxioms.Add(new AxiomInfo(cleanAxiom, desc, true));
                        }
                    }
                    else
                    {
                        if (!customAxioms.Any(a => a.Name == cleanAxiom))
                        {
                            // The name is tested for "false", "sorry" or "admit" without regard to
                            // case, so an axiom named myFalseAx is flagged.
                            var isDangerous = cleanAxiom.ToLower().Contains("false") || 
                                             cleanAxiom.ToLower().Contains("sorry") ||
                                             cleanAxiom.ToLower().Contains("admit");
                            
                            var desc = isDangerous ? "⚠️ DANGEROUS: May compromise proof soundness!" : "Custom axiom - not a standard Lean axiom";
                            // The fourth field receives the theorem whose list first mentioned
                            // this axiom, not where the axiom is declared.
                            customAxioms.Add(new AxiomInfo(cleanAxiom, desc, false, theoremDep));
                            
                            if (isDangerous)
                                dangerousAxioms.Add(cleanAxiom);
                        }
                    }
                }
            }

            // Also check for sorry (which shows up as sorryAx)
            if (output.Contains("sorryAx"))
            {
                // Added once, however many theorems depend on sorryAx, and only when that text
                // appears somewhere in the output.
                dangerousAxioms.Add("sorryAx - proof contains sorry!");
            }

            // With several theorems the TheoremName field joins them; ["A.x", "y"] becomes "A.x,
            // y".
            return new AxiomAuditResult(true, standardAxioms, customAxioms, dangerousAxioms, 
                theorems.Count == 1 ? theorems[0] : string.Join(", ", theorems), null);
        }
        catch (Exception ex)
        {
            // An exception discards any partial findings and reports only its message.
            return new AxiomAuditResult(false, new List<AxiomInfo>(), new List<AxiomInfo>(), new List<string>(), theoremName, ex.Message);
        }
        finally
        {
            if (File.Exists(tempFile))
            {
                try { File.Delete(tempFile); } catch { }
            }
        }
    }

    /// <summary>
    /// Search for lemmas semantically similar to a goal type
    /// </summary>
    public async Task<SemanticSearchResult> SemanticSearchAsync(string goalType, int maxResults = 10, CancellationToken ct = default)
    {
        // Both result lists start empty, and all three Lean runs below need the active Mathlib
        // project for their imports.
        var projectPath = _mathlibService.GetActiveProjectPath();
        if (projectPath == null)
            return new SemanticSearchResult(false, new List<SemanticMatch>(), new List<SemanticMatch>(), 
                "No active Mathlib project. Use lean_mathlib action='setup' first.");

        var exactMatches = new List<SemanticMatch>();
        var similarMatches = new List<SemanticMatch>();

        // Clean the goal type
        goalType = goalType.TrimStart('⊢', '⊦').Trim();

        // Kept in the project root so the Mathlib imports resolve; the later runs overwrite it.
        var tempFile = Path.Combine(projectPath, $"_semantic_{Guid.NewGuid():N}.lean");
        
        // Before this point the goal text was stripped of a leading turnstile, so "⊢ a = b" is
        // searched as "a = b".
        try
        {
            // First try: exact? with the goal shape
            var semanticCode = $@"
import Mathlib.Tactic
import Mathlib.Data.Finset.Basic
import Mathlib.Data.Finset.Card
import Mathlib.Data.Set.Basic
import Mathlib.Data.Set.Card
import Mathlib.Algebra.Order.Ring.Lemmas
import Mathlib.Analysis.SpecialFunctions.Pow.Real

-- Semantic search for: {goalType}
example : {goalType} := by
  exact?
";
            await File.WriteAllTextAsync(tempFile, semanticCode, ct);
            // The exit status is ignored; only "Try this: exact …" text counts.
            var (_, output) = await RunLakeEnvLeanAsync(tempFile, projectPath, ct);
            
            // Check for exact? success
            foreach (Match exactMatch in Regex.Matches(output, @"Try this:\s*exact\s+@?(\S+)(?:\s+.*)?"))
            {
                // The captured name is the first run of non-space characters after "exact", with
                // an optional @ left outside the group; each hit gets similarity 1.0, with no
                // duplicate check in this loop.
                var lemma = exactMatch.Groups[1].Value.Trim();
                exactMatches.Add(new SemanticMatch(lemma, "(exact match)", $"exact {lemma}", 1.0));
            }
            
            // If no exact match, try broader search with apply?
            if (exactMatches.Count == 0)
            {
                // apply? runs only when exact? gave nothing, and its imports omit the real-power
                // module used above.
                var applyCode = @"
import Mathlib.Tactic
import Mathlib.Data.Finset.Basic
import Mathlib.Data.Finset.Card
import Mathlib.Data.Set.Basic
import Mathlib.Data.Set.Card
import Mathlib.Algebra.Order.Ring.Lemmas

example : " + goalType + @" := by
  apply?
";
                await File.WriteAllTextAsync(tempFile, applyCode, ct);
                var (_, applyOutput) = await RunLakeEnvLeanAsync(tempFile, projectPath, ct);
                
                // Look for multiple suggestions
                foreach (Match m in Regex.Matches(applyOutput, @"Try this:\s*(?:apply|refine)\s+@?(\S+)"))
                {
                    // Suggestions starting with apply or refine are kept at 0.9, skipping names
                    // already present.
                    var lemmaName = m.Groups[1].Value.Trim();
                    if (!exactMatches.Any(e => e.LemmaName == lemmaName))
                        exactMatches.Add(new SemanticMatch(lemmaName, "(needs arguments)", $"apply {lemmaName}", 0.9));
                }
            }
            
            // Add known Mathlib patterns for common goal shapes
            var knownLemmas = GetKnownLemmasForGoalType(goalType);
            // The fixed table entries go to the similar list unless the same name is already an
            // exact match or already listed; they are added whether or not any Lean run succeeded.
            foreach (var (name, type, confidence) in knownLemmas)
            {
                if (!exactMatches.Any(m => m.LemmaName == name) && 
                    !similarMatches.Any(m => m.LemmaName == name))
                {
                    similarMatches.Add(new SemanticMatch(name, "(pattern match)", type, confidence));
                }
            }
            
            // Try rw? for equalities
            if (goalType.Contains("=") && exactMatches.Count == 0)
            {
                // rw? is tried only for goals containing "=" and only when neither exact? nor
                // apply? gave a match.
                var rwCode = @"
import Mathlib.Tactic
import Mathlib.Data.Finset.Basic
import Mathlib.Data.Finset.Card

example : " + goalType + @" := by
  rw?
";
                await File.WriteAllTextAsync(tempFile, rwCode, ct);
                var (_, rwOutput) = await RunLakeEnvLeanAsync(tempFile, projectPath, ct);
                
                var rwPattern = @"Try this:\s*rw\s*\[([^\]]+)\]";
                foreach (Match rwMatch in Regex.Matches(rwOutput, rwPattern))
                {
                    foreach (var lemma in rwMatch.Groups[1].Value.Split(',').Select(l => l.Trim()).Where(l => !string.IsNullOrEmpty(l)))
                    {
                        // Leading arrows and spaces are stripped from the name but kept in the
                        // tactic text, so "← Nat.add_comm" gives name "Nat.add_comm" with tactic
                        // "rw [← Nat.add_comm]". The check is only against exact matches, so a
                        // name already in the similar list can appear twice.
                        var cleanLemma = lemma.TrimStart('←', ' ');
                        if (!exactMatches.Any(m => m.LemmaName == cleanLemma))
                            similarMatches.Add(new SemanticMatch(cleanLemma, "(rewrite)", $"rw [{lemma}]", 0.85));
                    }
                }
            }
            
            // maxResults limits each list separately, so up to twice that many lemmas can come
            // back in total.
            return new SemanticSearchResult(
                exactMatches.Count > 0 || similarMatches.Count > 0,
                exactMatches.Take(maxResults).ToList(),
                similarMatches.Take(maxResults).ToList(),
                exactMatches.Count == 0 && similarMatches.Count == 0 
                    ? "No lemmas found. Try refining the goal type or adding imports." 
                    : null);
        }
        catch (Exception ex)
        {
            return new SemanticSearchResult(false, new List<SemanticMatch>(), new List<SemanticMatch>(), ex.Message);
        }
        finally
        {
            if (File.Exists(tempFile))
            {
                try { File.Delete(tempFile); } catch { }
            }
        }
    }

    /// <summary>
    /// Get known Mathlib lemmas for common goal shapes
    /// </summary>
    private List<(string name, string type, double confidence)> GetKnownLemmasForGoalType(string goalType)
    {
        var results = new List<(string, string, double)>();
        // All tests below use the lowercased goal, so "Finset.card" and "True" are matched as
        // "finset.card" and "true".
        var goalLower = goalType.ToLower();
        
        // Finset cardinality lemmas
        if (goalLower.Contains("finset.card") || (goalLower.Contains("finset") && goalLower.Contains("card")))
        {
            // Worked example: "Finset.card (s.filter p) ≤ Finset.card s" adds card_filter_le at
            // 0.95 here and card_pos at 0.7 below; no other branch fires, because the inequality
            // branch needs a "+".
            if (goalLower.Contains("filter") && goalLower.Contains("≤"))
            {
                results.Add(("Finset.card_filter_le", "exact Finset.card_filter_le", 0.95));
            }
            if (goalLower.Contains("⊆") || goalLower.Contains("subset"))
            {
                results.Add(("Finset.card_le_card", "apply Finset.card_le_card", 0.9));
                results.Add(("Finset.card_mono", "exact Finset.card_mono", 0.85));
            }
            if (goalLower.Contains("union") || goalLower.Contains("∪"))
            {
                results.Add(("Finset.card_union_le", "exact Finset.card_union_le", 0.9));
            }
            if (goalLower.Contains("inter") || goalLower.Contains("∩"))
            {
                results.Add(("Finset.card_inter_le_left", "exact Finset.card_inter_le_left", 0.85));
                results.Add(("Finset.card_inter_le_right", "exact Finset.card_inter_le_right", 0.85));
            }
            // Added for every cardinality goal, whatever other lemmas matched.
            results.Add(("Finset.card_pos", "exact Finset.card_pos.mpr", 0.7));
        }
        
        // Set membership lemmas
        if (goalLower.Contains("set.") || (goalLower.Contains("∈") && goalLower.Contains("set")))
        {
            if (goalLower.Contains("∈") && goalLower.Contains("union"))
            {
                results.Add(("Set.mem_union", "simp [Set.mem_union]", 0.9));
            }
            if (goalLower.Contains("∈") && goalLower.Contains("inter"))
            {
                results.Add(("Set.mem_inter_iff", "simp [Set.mem_inter_iff]", 0.9));
            }
            if (goalLower.Contains("⊆"))
            {
                results.Add(("Set.subset_inter", "apply Set.subset_inter", 0.85));
            }
        }
        
        // Natural number lemmas
        if (goalLower.Contains("nat") || Regex.IsMatch(goalLower, @"[nm]\s*[+\-*/]\s*[nm0-9]"))
        {
            // The regex above fires on a variable n or m followed by an operator and another n, m
            // or digit; "n + 0 = n" matches and, containing "+" and "0", adds add_zero and
            // zero_add.
            if (goalLower.Contains("+") && goalLower.Contains("0"))
            {
                results.Add(("Nat.add_zero", "simp [Nat.add_zero]", 0.95));
                results.Add(("Nat.zero_add", "simp [Nat.zero_add]", 0.95));
            }
            if (goalLower.Contains("*") && goalLower.Contains("1"))
            {
                results.Add(("Nat.mul_one", "simp [Nat.mul_one]", 0.9));
                results.Add(("Nat.one_mul", "simp [Nat.one_mul]", 0.9));
            }
            if (goalLower.Contains("succ"))
            {
                results.Add(("Nat.succ_eq_add_one", "rw [Nat.succ_eq_add_one]", 0.85));
            }
        }
        
        // Inequality lemmas
        if (goalLower.Contains("≤") || goalLower.Contains("≥") || goalLower.Contains("<") || goalLower.Contains(">"))
        {
            if (goalLower.Contains("≤") && goalLower.Contains("+"))
            {
                results.Add(("Nat.le_add_right", "exact Nat.le_add_right _ _", 0.8));
                results.Add(("add_le_add", "apply add_le_add", 0.75));
            }
            if (goalLower.Contains("sqrt") || goalLower.Contains("√"))
            {
                results.Add(("Nat.sqrt_le_sqrt", "apply Nat.sqrt_le_sqrt", 0.8));
            }
        }
        
        // Trivial goals
        if (goalLower.Contains("true"))
        {
            // The order of these entries becomes the order of the similar list in
            // SemanticSearchAsync, after the Lean-derived matches.
            results.Add(("trivial", "trivial", 0.99));
        }
        if (goalLower.Contains("false"))
        {
            results.Add(("False.elim", "exact False.elim", 0.9));
        }
        
        // An empty list means no rule matched; callers treat it as nothing to add.
        return results;
    }

    /// <summary>
    /// Fill sorry with an actual Lean code snippet
    /// Takes Lean 4 code with `sorry` and tries to fill it with tactics
    /// </summary>
    public async Task<FillSorryCodeResult> FillSorryCodeAsync(string code, string strategy = "first_par", CancellationToken ct = default)
    {
        // The snippet is compiled inside the active Mathlib project, so without one nothing is
        // attempted.
        var projectPath = _mathlibService.GetActiveProjectPath();
        if (projectPath == null)
            return new FillSorryCodeResult(false, null, new List<TacticAttempt>(), null, 
                "No active Mathlib project. Use lean_mathlib action='setup' first.");

        // Ensure the code has imports
        var fullCode = code;
        // Any occurrence of "import" in the code, even inside a comment or name, counts as already
        // having imports, and then the code is used unchanged.
        if (!code.Contains("import"))
        {
            // The added header and trailing newline use CRLF line endings.
            fullCode = "\r\nimport Mathlib.Tactic\r\n\r\n" + code + "\r\n";
        }

        // Check if code contains sorry
        if (!code.Contains("sorry"))
        {
            return new FillSorryCodeResult(false, null, new List<TacticAttempt>(), null, 
                "Code does not contain 'sorry'. Nothing to fill.");
        }

        // One temporary file in the project root is reused by the initial run and every tactic
        // attempt.
        var tempFile = Path.Combine(projectPath, $"_fillcode_{Guid.NewGuid():N}.lean");
        var triedTactics = new List<TacticAttempt>();
        
        // Tactics ordered by likelihood of success on competition mathematics
        // Strategy: aggressive simplification first, then reasoning, then search
        var tactics = new[]
        {
            "rfl", "trivial", "decide", "omega", "ring", "linarith", "norm_num",
            "simp +locals", "simp_all +decide +locals", "exact?", "apply?", "aesop",
            "grind +locals", "nlinarith", "native_decide"
        };

        string? successfulTactic = null;
        string? goalType = null;

        try
        {
            // First, get the goal state by checking where sorry is
            await File.WriteAllTextAsync(tempFile, fullCode, ct);
            // This first run compiles the code with its sorry still in place, only to look for a
            // goal line.
            var (_, initialOutput) = await RunLakeEnvLeanAsync(tempFile, projectPath, ct);
            
            // Extract goal type if present
            var goalMatch = Regex.Match(initialOutput, @"⊢\s*(.+?)(?=\n|$)");
            // The first ⊢ line found, if any, becomes GoalType; when none appears the field stays
            // null.
            if (goalMatch.Success)
                goalType = goalMatch.Groups[1].Value.Trim();

            // Try each tactic
            foreach (var tactic in tactics)
            {
                // Cancellation is checked only between tactics; the loop then ends and the
                // attempts so far are returned.
                if (ct.IsCancellationRequested) break;

                // Every "sorry" anywhere in the code is replaced with the same tactic at once, so
                // a snippet with two sorries succeeds only if one tactic closes both.
                var modifiedCode = fullCode.Replace("sorry", tactic);
                await File.WriteAllTextAsync(tempFile, modifiedCode, ct);
                var (success, result) = await RunLakeEnvLeanAsync(tempFile, projectPath, ct);

                // Check if success (no errors AND no unsolved goals)
                bool hasUnsolvedGoals = result.Contains("error:", StringComparison.OrdinalIgnoreCase) && 
                                        !result.Contains("Try this:", StringComparison.OrdinalIgnoreCase);

                // Unlike FillSorryAsync this looks for "error:" with the colon; acceptance still
                // needs exit code 0 and either no such text or a "Try this:" line.
                if (success && !hasUnsolvedGoals)
                {
                    // Extract the actual tactic suggestion if it's a search tactic
                    var suggestion = Regex.Match(result, @"Try this:\s*(.+?)(?=\n|$)");
                    // When a search tactic prints a suggestion, that text is reported instead of
                    // the tactic name, so exact? with "Try this: exact Nat.le_refl n" reports
                    // "exact Nat.le_refl n"; the attempt record keeps the tactic name.
                    if (suggestion.Success)
                    {
                        successfulTactic = suggestion.Groups[1].Value.Trim();
                    }
                    else
                    {
                        successfulTactic = tactic;
                    }
                    triedTactics.Add(new TacticAttempt(tactic, true, null));
                    break;
                }
                else
                {
                    var errorMatch = Regex.Match(result, @"error:\s*(.+?)(?=\n|$)");
                    var errorMsg = errorMatch.Success ? errorMatch.Groups[1].Value.Trim() : "Tactic failed";
                    // Messages over 80 characters are cut to exactly 80 with no ellipsis.
                    triedTactics.Add(new TacticAttempt(tactic, false, errorMsg.Length > 80 ? errorMsg[..80] : errorMsg));
                }
            }

            return new FillSorryCodeResult(
                Success: successfulTactic != null,
                SuccessfulTactic: successfulTactic,
                TriedTactics: triedTactics,
                GoalType: goalType,
                ErrorMessage: successfulTactic == null 
                    ? "No automatic proof found. Goal may require custom reasoning." 
                    : null
            );
        }
        catch (Exception ex)
        {
            // The attempts made before the exception are still returned, along with any goal type
            // already found.
            return new FillSorryCodeResult(false, null, triedTactics, goalType, ex.Message);
        }
        finally
        {
            if (File.Exists(tempFile))
            {
                try { File.Delete(tempFile); } catch { }
            }
        }
    }

    // ===== Helper methods =====

    private string? FindLakeProject(string filePath)
    {
        // Starts at the file's own directory; for /a/b/c/F.lean with a lakefile only in /a, the
        // loop checks /a/b/c, then /a/b, then /a and returns /a.
        var dir = Path.GetDirectoryName(filePath);
        while (!string.IsNullOrEmpty(dir))
        {
            // Either lakefile.lean or lakefile.toml marks a project root, and the nearest one
            // wins.
            if (File.Exists(Path.Combine(dir, "lakefile.lean")) || 
                File.Exists(Path.Combine(dir, "lakefile.toml")))
                return dir;
            // GetDirectoryName of a root directory returns null, which ends the loop.
            dir = Path.GetDirectoryName(dir);
        }
        // With no lakefile above the file, the active Mathlib project is returned, and it may
        // itself be null.
        return _mathlibService.GetActiveProjectPath();
    }

    private async Task<(bool success, string result)> RunLeanAsync(string filePath, CancellationToken ct)
    {
        // The check comes before any process is started, so a missing Lean gives a plain message
        // rather than an exception.
        if (!_leanService.IsLeanAvailable)
            return (false, "Lean is not installed");

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "lean",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            // ArgumentList passes the path as one argument, so a path with spaces reaches lean
            // whole.
            psi.ArgumentList.Add(filePath);

            using var process = Process.Start(psi);
            // A null from Process.Start means no process was started, reported like a failed run.
            if (process == null)
                return (false, "Failed to start Lean");

            // Use configurable timeout (default 180s, configurable via LEAN_ANALYSIS_TIMEOUT_SECONDS)
            using var timeoutCts = new CancellationTokenSource(_analysisTimeout);
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
            // A cancelled or timed-out run stops the child too; both streams are read at once, so
            // neither pipe fills while the other is awaited.
            using var stopChild = linkedCts.Token.Register(() => { try { process.Kill(entireProcessTree: true); } catch { } });

            var stdoutTask = process.StandardOutput.ReadToEndAsync(linkedCts.Token);
            var stderr = await process.StandardError.ReadToEndAsync(linkedCts.Token);
            var stdout = await stdoutTask;
            // Waiting for exit after both streams are read makes ExitCode available below.
            await process.WaitForExitAsync(linkedCts.Token);

            // stderr, when present, follows stdout after a newline, and the combined text is
            // trimmed before being returned.
            var output = string.IsNullOrEmpty(stderr) ? stdout : stdout + "\n" + stderr;
            return (process.ExitCode == 0, output.Trim());
        }
        catch (OperationCanceledException)
        {
            // Both the timeout and the caller's own cancellation end here and are reported with
            // the same timeout message.
            return (false, "Analysis timed out");
        }
        catch (Exception ex)
        {
            // Other failures, such as the executable not being found by Process.Start, become the
            // returned message with a false flag.
            return (false, ex.Message);
        }
    }

    private async Task<(bool success, string result)> RunLakeEnvLeanAsync(string filePath, string projectRoot, CancellationToken ct)
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "lake",
                WorkingDirectory = projectRoot,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            psi.ArgumentList.Add("env");
            psi.ArgumentList.Add("lean");
            // The three arguments go through ArgumentList, so a file path with spaces stays a
            // single argument.
            psi.ArgumentList.Add(filePath);

            using var process = Process.Start(psi);
            if (process == null)
                return (false, "Failed to start lake");

            // Use configurable timeout (default 180s, configurable via LEAN_ANALYSIS_TIMEOUT_SECONDS)
            using var timeoutCts = new CancellationTokenSource(_analysisTimeout);
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
            // A cancelled or timed-out run stops the child too; both streams are read at once, so
            // neither pipe fills while the other is awaited.
            using var stopChild = linkedCts.Token.Register(() => { try { process.Kill(entireProcessTree: true); } catch { } });

            var stdoutTask = process.StandardOutput.ReadToEndAsync(linkedCts.Token);
            var stderr = await process.StandardError.ReadToEndAsync(linkedCts.Token);
            var stdout = await stdoutTask;
            await process.WaitForExitAsync(linkedCts.Token);

            var output = string.IsNullOrEmpty(stderr) ? stdout : stdout + "\n" + stderr;
            // true only for exit code 0; the text is stdout, then any stderr, trimmed.
            return (process.ExitCode == 0, output.Trim());
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation also reaches this branch, so the message appears even when no
            // timeout occurred.
            return (false, "Analysis timed out. Try increasing LEAN_ANALYSIS_TIMEOUT_SECONDS environment variable.");
        }
        catch (Exception ex)
        {
            // Any other exception, such as lake not being found, is returned as the message with a
            // false flag.
            return (false, ex.Message);
        }
    }

    // ===== Result records =====

    public record FileCheckResult(
        bool Success,
        string FilePath,
        List<LeanDiagnostic> Errors,
        List<LeanDiagnostic> Warnings,
        List<SorryInfo> Sorries,
        string RawOutput,
        TimeSpan ElapsedTime
    );

    /// <summary>
    /// Line and column are as parsed from Lean's output; the not-found case in CheckFileAsync uses
    /// 0 and 0. Code is never set by this class.
    /// </summary>
    public record LeanDiagnostic(
        int Line,
        int Column,
        string Severity,
        string Message,
        string? Code = null
    );

    /// <summary>
    /// Line is 1-based, counted from the first line of the file; Name and Type are null until a
    /// matching declaration line has been seen.
    /// </summary>
    public record SorryInfo(
        int Line,
        string? Name,
        string? Type,
        List<string> Dependencies
    );

    /// <summary>
    /// State holds the full compiler output of the traced run, not only the goal lines.
    /// </summary>
    public record GoalStateResult(
        bool Success,
        string? State,
        List<GoalInfo> Goals,
        List<HypothesisInfo> Hypotheses,
        string? ErrorMessage
    );

    /// <summary>
    /// Index is the 0-based order in which ⊢ lines appeared in the output.
    /// </summary>
    public record GoalInfo(
        int Index,
        string Type,
        string? Name = null,
        List<HypothesisInfo>? Hypotheses = null
    );

    /// <summary>
    /// Name is the word before the colon and Type the text after it, up to the next hypothesis or
    /// turnstile.
    /// </summary>
    public record HypothesisInfo(
        string Name,
        string Type,
        string? Value = null
    );

    /// <summary>
    /// Confidence values here lie between 0.1 and 0.99 and drive both the sorting in
    /// SuggestTacticsAsync and the star rating in the audit report.
    /// </summary>
    public record TacticSuggestion(
        string Tactic,
        string Description,
        double Confidence,
        string? Example = null
    );

    public record LemmaSearchResult(
        bool Success,
        List<LemmaInfo> Lemmas,
        string? ErrorMessage
    );

    /// <summary>
    /// Depending on the search, Type holds the lemma's own printed type, the queried signature, or
    /// the proof term that was suggested.
    /// </summary>
    public record LemmaInfo(
        string Name,
        string Type,
        string? DocString = null,
        string? Module = null
    );

    /// <summary>
    /// GoalState carries the raw output of the goal lookup made before any tactic was tried.
    /// </summary>
    public record FillSorryResult(
        bool Success,
        string? SuccessfulTactic,
        List<TacticAttempt> TriedTactics,
        string? GoalState,
        string? ErrorMessage
    );

    /// <summary>
    /// Name is the tactic text tried; ErrorMessage is null on success and holds a shortened error
    /// otherwise.
    /// </summary>
    public record TacticAttempt(
        string Name,
        bool Success,
        string? ErrorMessage
    );

    /// <summary>
    /// IsComplete is true only when Success is true and no goals remain.
    /// </summary>
    public record RefineGoalResult(
        bool Success,
        bool IsComplete,
        List<GoalInfo> NewGoals,
        string? ErrorMessage
    );

    public record LibrarySearchResult(
        bool Success,
        List<LemmaInfo> FoundLemmas,
        string? ErrorMessage
    );

    /// <summary>
    /// FinalResult is null when the output showed neither completion nor a remaining goal.
    /// </summary>
    public record SimpTraceResult(
        bool Success,
        List<SimpStep> Steps,
        string? FinalResult,
        string? ErrorMessage
    );

    public record SimpStep(
        string LemmaUsed,
        string Before,
        string After
    );

    /// <summary>
    /// RemovedImports lists module names parsed from `lake shake` output, which may include names
    /// reported for other files.
    /// </summary>
    public record OptimizeImportsResult(
        bool Success,
        List<string> RemovedImports,
        string? ErrorMessage
    );

    /// <summary>
    /// TransitiveImports excludes any line equal to a direct import.
    /// </summary>
    public record ImportAnalysisResult(
        bool Success,
        List<string> DirectImports,
        List<string> TransitiveImports,
        string? ErrorMessage
    );

    /// <summary>
    /// TheoremName holds either the one audited name or all names joined with commas.
    /// </summary>
    public record AxiomAuditResult(
        bool Success,
        List<AxiomInfo> StandardAxioms,
        List<AxiomInfo> CustomAxioms,
        List<string> DangerousAxioms,
        string? TheoremName,
        string? ErrorMessage
    );

    /// <summary>
    /// IsStandard is true for the standard list; for custom axioms DefinedIn names the theorem that
    /// first used it.
    /// </summary>
    public record AxiomInfo(
        string Name,
        string Description,
        bool IsStandard,
        string? DefinedIn = null
    );

    public record SemanticSearchResult(
        bool Success,
        List<SemanticMatch> ExactMatches,
        List<SemanticMatch> SimilarMatches,
        string? ErrorMessage
    );

    /// <summary>
    /// Similarity is a fixed score set by the source of the match: 1.0 for exact?, 0.9 for apply?,
    /// 0.85 for rewrites, and the table value for known lemmas.
    /// </summary>
    public record SemanticMatch(
        string LemmaName,
        string LemmaType,
        string ProofTactic,
        double Similarity,
        string? DocString = null
    );

    /// <summary>
    /// GoalType is the first goal line from the initial run, or null when none appeared.
    /// </summary>
    public record FillSorryCodeResult(
        bool Success,
        string? SuccessfulTactic,
        List<TacticAttempt> TriedTactics,
        string? GoalType,
        string? ErrorMessage
    );
}
