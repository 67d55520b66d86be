/*
 * Checks what LeanTools answers before any real work: the licence gate on the public tool methods,
 * unknown actions, and missing or malformed parameters.
 */
using System.Net;
using static LeanMcp.Tests.TestEnvironment;

namespace LeanMcp.Tests;

/// <summary>
/// The MCP tools: the licence gate, unknown actions and the parameters in paramsJson.
/// </summary>
public class ToolTests
{
    [Fact]
    public async Task MathlibAndAnalyze_RefuseWhileTheLicenceIsInvalid_NamingTheCode()
    {
        // The key is set only for initialisation and cleared right after, so the service keeps its
        // SUSPENDED state while later tests see no key.
        Environment.SetEnvironmentVariable("LEAN_MCP_LICENSE_KEY", "TEST-KEY-0002");
        var service = CreateLicenseService(new FakeKeygenHandler().Reply("licenses/actions/validate-key",
            HttpStatusCode.OK, """{"meta":{"valid":false,"code":"SUSPENDED"},"data":null}"""));
        await service.InitializeLicenseAsync();
        Environment.SetEnvironmentVariable("LEAN_MCP_LICENSE_KEY", null);
        var tools = CreateTools(service);

        // Other tests call the Dispatch methods with a licence that was never checked, but these
        // public entry points refuse while the licence is invalid.
        var mathlib = await tools.LeanMathlib("status");
        var analyze = await tools.LeanAnalyze("suggest_tactics", Params(new { goal = "True" }));

        foreach (var answer in new[] { mathlib, analyze })
        {
            Assert.StartsWith("⛔", answer);
            Assert.Contains("SUSPENDED", answer);
            Assert.Contains("lean_license", answer);
        }
    }

    [Fact]
    public async Task UnknownActionsAndMissingParameters_AreAnswered()
    {
        var tools = CreateTools();

        var mathlib = await tools.DispatchMathlibAsync("build", null);
        var analyze = await tools.DispatchAnalyzeAsync("prove_everything", "{}");
        // goal_at receives a path but no line number.
        var missing = await tools.DispatchAnalyzeAsync("goal_at", Params(new { path = ProjectFile("Main.lean") }));
        // Unparsable JSON must come back as an error answer rather than an exception.
        var malformed = await tools.DispatchAnalyzeAsync("check_file", "{path:");

        Assert.Equal("Unknown action 'build' for lean_mathlib. Actions: status, guide, setup, use, run", mathlib);
        Assert.Contains("check_file, find_sorries, audit_sorries, goal_at", analyze);
        Assert.Contains("fill_sorry_code", analyze);
        Assert.Equal("Error: Missing number 'line' in paramsJson", missing);
        Assert.StartsWith("Error: ", malformed);
    }
}
