using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace LeanMcp.Licensing;

/// <summary>
/// Client of the Keygen licensing API (JSON:API over HTTPS). The account's base address comes
/// from LEAN_MCP_LICENSE_API, else the product's hosted account.
/// </summary>
public class KeygenClient
{
    private const string DefaultApiBase = "https://api.keygen.sh/v1/accounts/fabrikam-tools/";
    private const string JsonApiMediaType = "application/vnd.api+json";

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _httpClient;
    private readonly IFingerprintService _fingerprintService;
    private readonly ILogger<KeygenClient> _logger;
    private readonly Uri _apiBase;

    public KeygenClient(HttpClient httpClient, IFingerprintService fingerprintService, ILogger<KeygenClient> logger)
    {
        _httpClient = httpClient;
        _fingerprintService = fingerprintService;
        _logger = logger;

        var apiBase = Environment.GetEnvironmentVariable("LEAN_MCP_LICENSE_API");
        if (string.IsNullOrEmpty(apiBase))
        {
            apiBase = DefaultApiBase;
        }
        // Relative paths resolve below the account only when the base ends with a slash.
        _apiBase = new Uri(apiBase.EndsWith('/') ? apiBase : apiBase + "/");
    }

    /// <summary>
    /// Validate a licence key, scoped to this machine's fingerprint.
    /// </summary>
    public async Task<ValidationResponse?> ValidateLicenseAsync(string licenseKey, string fingerprint, CancellationToken ct = default)
    {
        var body = new { meta = new { key = licenseKey, scope = new { fingerprint } } };
        using var response = await SendAsync(HttpMethod.Post, "licenses/actions/validate-key", null, body, ct);
        _logger.LogDebug("Licence validation answered {Status}", (int)response.StatusCode);
        return await ReadAsync<ValidationResponse>(response, ct);
    }

    /// <summary>
    /// True when the licence is activated on another machine.
    /// </summary>
    public bool IsLockedToAnotherMachine(string? code) => code == "FINGERPRINT_SCOPE_MISMATCH";

    /// <summary>
    /// True when the licence is valid but this machine is not activated yet.
    /// </summary>
    public bool NeedsActivation(string? code) => code is "NO_MACHINE" or "NO_MACHINES";

    /// <summary>
    /// Activate this machine for the licence.
    /// </summary>
    public async Task<ActivationResult> ActivateMachineAsync(
        string licenseId, string licenseKey, string fingerprint, string machineName, CancellationToken ct = default)
    {
        var body = new
        {
            data = new
            {
                type = "machines",
                attributes = new { fingerprint, name = machineName, platform = _fingerprintService.GetPlatform() },
                relationships = new { license = new { data = new { type = "licenses", id = licenseId } } }
            }
        };
        using var response = await SendAsync(HttpMethod.Post, "machines", licenseKey, body, ct);
        var document = await ReadAsync<MachineDocument>(response, ct);

        if (response.IsSuccessStatusCode && document?.Data?.Id != null)
        {
            _logger.LogInformation("Machine activated: {MachineId}", document.Data.Id);
            return new ActivationResult(true, document.Data.Id, null);
        }

        var error = document?.Errors?.FirstOrDefault();
        return new ActivationResult(false, null, error?.Detail ?? error?.Title ?? $"HTTP {(int)response.StatusCode}");
    }

    /// <summary>
    /// Look up the machine of this licence that has the fingerprint; null when there is none.
    /// </summary>
    public async Task<string?> GetMachineIdAsync(string licenseId, string licenseKey, string fingerprint, CancellationToken ct = default)
    {
        var path = $"machines?license={Uri.EscapeDataString(licenseId)}&fingerprint={Uri.EscapeDataString(fingerprint)}";
        using var response = await SendAsync(HttpMethod.Get, path, licenseKey, null, ct);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }
        var list = await ReadAsync<MachineListDocument>(response, ct);
        return list?.Data?.FirstOrDefault()?.Id;
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string? licenseKey, object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, new Uri(_apiBase, path));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonApiMediaType));
        if (licenseKey != null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("License", licenseKey);
        }
        if (body != null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue(JsonApiMediaType);
        }
        return await _httpClient.SendAsync(request, ct);
    }

    private static async Task<T?> ReadAsync<T>(HttpResponseMessage response, CancellationToken ct)
    {
        var json = await response.Content.ReadAsStringAsync(ct);
        return string.IsNullOrWhiteSpace(json) ? default : JsonSerializer.Deserialize<T>(json, JsonOptions);
    }

    public record ValidationResponse(ValidationMeta? Meta, LicenseData? Data);

    public record ValidationMeta(bool Valid, string? Code);

    public record LicenseData(string? Id, LicenseAttributes? Attributes);

    public record LicenseAttributes(string? Status, DateTime? Expiry);

    public record ActivationResult(bool Success, string? MachineId, string? Error);

    private record ResourceData(string? Id);

    private record ApiError(string? Title, string? Detail);

    private record MachineDocument(ResourceData? Data, List<ApiError>? Errors);

    private record MachineListDocument(List<ResourceData>? Data);
}
