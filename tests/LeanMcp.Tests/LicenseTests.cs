/*
 * Drives the licence check at start, the heartbeat and the licence report against a
 * FakeKeygenHandler that records every request and answers by path suffix. Each test builds its
 * own LicenseService through TestEnvironment.CreateLicenseService, so registered replies never
 * leak between tests. The key lives in a process-wide environment variable, which the constructor
 * sets and Dispose clears around every test. The assertions check the service's state afterwards
 * and the exact requests sent, whose JSON bodies are parsed with TestEnvironment.Json.
 */
using System.Net;
using LeanMcp.Licensing;
using static LeanMcp.Tests.TestEnvironment;

namespace LeanMcp.Tests;

/// <summary>
/// Jobs 1 to 3: the licence check at start, the heartbeat and the diagnostics, through
/// LicenseService and the real KeygenClient on a handler that the test supplies.
/// </summary>
public class LicenseTests : IDisposable
{
    /// <summary>
    /// Suffix matched against the request's absolute path; a request whose path matches no
    /// registered suffix gets the handler's 404 error reply.
    /// </summary>
    private const string ValidatePath = "licenses/actions/validate-key";

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with a key set, and a test
    /// that needs no key clears it itself.
    /// </summary>
    public LicenseTests() => Environment.SetEnvironmentVariable("LEAN_MCP_LICENSE_KEY", "TEST-KEY-0001");

    /// <summary>
    /// Clearing the key after each test keeps later tests, which share the process environment,
    /// from seeing it.
    /// </summary>
    public void Dispose() => Environment.SetEnvironmentVariable("LEAN_MCP_LICENSE_KEY", null);

    /// <summary>
    /// Returns the service with the result so tests can inspect state such as LastValidationCode
    /// after initialisation.
    /// </summary>
    private static async Task<(bool Result, LicenseService Service)> InitializeAsync(FakeKeygenHandler handler)
    {
        var service = CreateLicenseService(handler);
        return (await service.InitializeLicenseAsync(), service);
    }

    [Fact]
    public async Task NoKeyFound_FailsWithoutAnyRequest()
    {
        // Overrides the constructor's key, so initialisation has to fail before any HTTP call,
        // which the empty request list proves.
        Environment.SetEnvironmentVariable("LEAN_MCP_LICENSE_KEY", null);
        var handler = new FakeKeygenHandler();

        var (result, service) = await InitializeAsync(handler);

        Assert.False(result);
        Assert.False(service.IsLicenseValid);
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task UnknownKey_IsRefusedWithItsCode()
    {
        // A 200 answer whose meta marks the key invalid with code NOT_FOUND and carries no licence
        // data.
        var handler = new FakeKeygenHandler().Reply(ValidatePath, HttpStatusCode.OK,
            """{"meta":{"valid":false,"code":"NOT_FOUND"},"data":null}""");

        var (result, service) = await InitializeAsync(handler);

        Assert.False(result);
        Assert.False(service.IsLicenseValid);
        Assert.Equal("NOT_FOUND", service.LastValidationCode);
        // Assert.Single checks that exactly one request went out, so no activation was tried for
        // NOT_FOUND, and returns it with its recorded body.
        var (request, body) = Assert.Single(handler.Requests);
        Assert.Equal("application/vnd.api+json", request.Content!.Headers.ContentType!.MediaType);
        var meta = Json(body).GetProperty("meta");
        Assert.Equal("TEST-KEY-0001", meta.GetProperty("key").GetString());
        // The validation is scoped to the same fingerprint that the shared Fingerprint service
        // reports for this machine.
        Assert.Equal(Fingerprint.GetFingerprint(), meta.GetProperty("scope").GetProperty("fingerprint").GetString());
    }

    [Fact]
    public async Task RefusedAnswers_KeepTheLicenceInvalid()
    {
        // A refusal that still carries licence data, so LicenseId is taken from data.id even
        // though the licence stays invalid.
        var locked = new FakeKeygenHandler().Reply(ValidatePath, HttpStatusCode.OK,
            """{"meta":{"valid":false,"code":"FINGERPRINT_SCOPE_MISMATCH"},"data":{"id":"lic-1","attributes":{"status":"ACTIVE"}}}""");
        // A 200 answer with no meta at all must also count as a refusal and leave no validation
        // code.
        var withoutMeta = new FakeKeygenHandler().Reply(ValidatePath, HttpStatusCode.OK, """{"data":null}""");

        var (lockedResult, lockedService) = await InitializeAsync(locked);
        var (metaResult, metaService) = await InitializeAsync(withoutMeta);

        Assert.False(lockedResult);
        Assert.Equal("lic-1", lockedService.LicenseId);
        Assert.False(lockedService.IsLicenseValid);
        Assert.False(metaResult);
        Assert.False(metaService.IsLicenseValid);
        Assert.Null(metaService.LastValidationCode);
    }

    [Fact]
    public async Task NoMachine_AsksForActivation_AndStaysInvalidWhenItIsRejected()
    {
        // NO_MACHINE leads to an activation POST to machines, which the 422 reply rejects; the
        // service then sends a third request, a GET that looks the machine up.
        var handler = new FakeKeygenHandler()
            .Reply(ValidatePath, HttpStatusCode.OK,
                """{"meta":{"valid":false,"code":"NO_MACHINE"},"data":{"id":"lic-9","attributes":{"status":"ACTIVE"}}}""")
            .Reply("machines", HttpStatusCode.UnprocessableEntity,
                """{"errors":[{"title":"Unprocessable resource","detail":"machine limit reached"}]}""");

        var (result, service) = await InitializeAsync(handler);

        Assert.False(result);
        Assert.False(service.IsLicenseValid);
        Assert.Null(service.MachineId);
        Assert.Equal(3, handler.Requests.Count);

        var (activation, body) = handler.Requests[1];
        Assert.Equal(HttpMethod.Post, activation.Method);
        // Activation authenticates with the licence key itself rather than a token.
        Assert.Equal("License TEST-KEY-0001", activation.Headers.Authorization!.ToString());
        var data = Json(body).GetProperty("data");
        Assert.Equal("machines", data.GetProperty("type").GetString());
        // LinuxFingerprintService supplies the platform, so linux is expected.
        Assert.Equal("linux", data.GetProperty("attributes").GetProperty("platform").GetString());
        Assert.Equal(Fingerprint.GetFingerprint(), data.GetProperty("attributes").GetProperty("fingerprint").GetString());
        // The machine is tied to the licence id that the validation answer returned.
        Assert.Equal("lic-9", data.GetProperty("relationships").GetProperty("license").GetProperty("data").GetProperty("id").GetString());

        var (lookup, _) = handler.Requests[2];
        Assert.Equal(HttpMethod.Get, lookup.Method);
        Assert.Contains("license=lic-9", lookup.RequestUri!.Query);
        Assert.Contains("fingerprint=" + Fingerprint.GetFingerprint(), lookup.RequestUri.Query);
    }

    [Fact]
    public async Task Heartbeat_StopsOnShutdown_WithoutCheckingAnInvalidLicence()
    {
        var handler = new FakeKeygenHandler();
        var service = CreateLicenseService(handler);

        // Without a key the licence stays invalid, so the heartbeat must send no validation
        // request, and StopAsync must not wait out a heartbeat interval.
        await service.StartAsync(CancellationToken.None);
        var stop = service.StopAsync(CancellationToken.None);

        // WhenAny returns whichever task finishes first; if that is the stop task, shutdown beat
        // the ten-second delay.
        Assert.Same(stop, await Task.WhenAny(stop, Task.Delay(TimeSpan.FromSeconds(10))));
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task LicenceTool_ReportsTheRefusal()
    {
        var handler = new FakeKeygenHandler().Reply(ValidatePath, HttpStatusCode.OK,
            """{"meta":{"valid":false,"code":"NOT_FOUND"},"data":null}""");
        var (_, service) = await InitializeAsync(handler);

        var report = CreateTools(service).LeanLicense();

        Assert.Contains("**Valid**: no", report);
        // The key appears only as its first eight characters followed by an ellipsis, the same
        // shortening used for the fingerprint below.
        Assert.Contains("**Key**: TEST-KEY...", report);
        Assert.Contains("**Last validation code**: NOT_FOUND", report);
        Assert.Contains($"**Fingerprint**: {Fingerprint.GetFingerprint()[..8]}...", report);
        Assert.Contains("- Platform: linux", report);
    }

    [Fact]
    public void FingerprintHash_DependsOnTheComponentsAndTheirOrder()
    {
        // Equal inputs give equal 64-digit lowercase hex hashes, while swapping components or
        // moving the empty one changes the hash, so position counts even for empty parts.
        var hash = TestFingerprint.Hash("machine", "", "cpu");

        Assert.Equal(hash, TestFingerprint.Hash("machine", "", "cpu"));
        Assert.Matches("^[0-9a-f]{64}$", hash);
        Assert.NotEqual(hash, TestFingerprint.Hash("cpu", "", "machine"));
        Assert.NotEqual(hash, TestFingerprint.Hash("machine", "cpu", ""));
    }

    /// <summary>
    /// Exposes the protected static HashComponents; the abstract members it has to override are
    /// never called here.
    /// </summary>
    private class TestFingerprint : FingerprintServiceBase
    {
        public static string Hash(params string[] components) => HashComponents(components);

        public override string GetFingerprint() => throw new NotSupportedException();

        public override Dictionary<string, string> GetHardwareInfo() => throw new NotSupportedException();

        public override string GetPlatform() => "test";
    }
}
