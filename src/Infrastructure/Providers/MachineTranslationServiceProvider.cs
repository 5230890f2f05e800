/*
 * Adapts an HTTP machine-translation service to the provider interface, and keeps a catalog that
 * finds registered providers by id. Validation and translation both go through SendAsync, which
 * resolves the base URL, posts a JSON body with the stored API key and hands back the raw
 * response. Each caller then reads the status code its own way: validation turns it into a result,
 * while translation throws on failure. Provider settings such as ApiKey, Formality and ServiceUrl
 * are read from the credential values dictionary on each call. The provider keeps no per-request
 * state.
 */
using System.Net;
using System.Net.Http.Json;
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Infrastructure.Providers;

/// <summary>
/// Adapter for a machine-translation service reached over HTTP. The API key travels in the
/// Authorization header; POST {ServiceUrl}/v1/validate checks it and POST {ServiceUrl}/v1/translate
/// translates a batch of texts. The ServiceUrl setting falls back to
/// <see cref="OptiLanguageMasterOptions.TranslationServiceUrl"/>.
/// </summary>
public sealed class MachineTranslationServiceProvider : ITranslationProvider
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly OptiLanguageMasterOptions _options;

    public MachineTranslationServiceProvider(IHttpClientFactory httpClientFactory, OptiLanguageMasterOptions options)
    {
        _httpClientFactory = httpClientFactory;
        _options = options;
        // These fields are built in the constructor rather than in an initializer because the
        // ServiceUrl placeholder shows the configured fallback URL from options.
        ConfigurationFields = new[]
        {
            new ProviderCredentialField
            {
                Key = "Formality", Label = "Formality", FieldType = "select", DefaultValue = "default",
                Options = new[] { new ProviderFieldOption("default", "Default"), new ProviderFieldOption("more", "More formal"), new ProviderFieldOption("less", "Less formal") },
            },
            new ProviderCredentialField { Key = "ServiceUrl", Label = "Service URL", FieldType = "url", Placeholder = options.TranslationServiceUrl },
        };
    }

    public string ProviderId => "mtservice";

    public string DisplayName => "Machine Translation Service";

    public IReadOnlyList<ProviderCredentialField> CredentialFields { get; } = new[]
    {
        new ProviderCredentialField { Key = "ApiKey", Label = "API key", IsSecret = true, IsRequired = true, FieldType = "password" },
    };

    public IReadOnlyList<ProviderCredentialField> ConfigurationFields { get; }

    public async Task<ProviderValidationResult> ValidateCredentialsAsync(ProviderCredentials credentials, CancellationToken ct = default)
    {
        // A missing or whitespace key fails at once, without any request being sent.
        if (string.IsNullOrWhiteSpace(credentials.Values.GetValueOrDefault("ApiKey")))
            return ProviderValidationResult.Failure("An API key is required.");
        using var response = await SendAsync(credentials, "v1/validate", new { }, ct);
        // 401 and 403 get their own message so a rejected key can be told apart from other HTTP
        // failures; any other non-success reports only the numeric status.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            return ProviderValidationResult.Failure("The translation service refused the API key.");
        return response.IsSuccessStatusCode
            ? ProviderValidationResult.Success()
            : ProviderValidationResult.Failure($"The translation service answered {(int)response.StatusCode}.");
    }

    public async Task<IReadOnlyList<string>> TranslateAsync(ProviderCredentials credentials, IReadOnlyList<TranslationSegment> segments,
        string sourceLanguage, string targetLanguage, CancellationToken ct = default)
    {
        var request = new
        {
            sourceLanguage,
            targetLanguage,
            formality = credentials.Values.GetValueOrDefault("Formality") ?? "default",
            texts = segments.Select(s => new { text = s.Text, isHtml = s.IsHtml }),
        };
        using var response = await SendAsync(credentials, "v1/translate", request, ct);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"The translation service answered {(int)response.StatusCode}: {await response.Content.ReadAsStringAsync(ct)}");
        var body = await response.Content.ReadFromJsonAsync<TranslateResponse>(ct);
        // Translations are matched back to segments by position, so the count must equal the
        // number of segments sent; a null body or missing list fails the same way.
        if (body?.Translations is not { } translations || translations.Count != segments.Count)
            throw new InvalidOperationException("The translation service returned a different number of texts than it was sent.");
        return translations;
    }

    private async Task<HttpResponseMessage> SendAsync(ProviderCredentials credentials, string path, object body, CancellationToken ct)
    {
        // A stored ServiceUrl takes precedence; a blank one falls back to the options URL, and if
        // both are blank nothing is sent.
        var baseUrl = credentials.Values.GetValueOrDefault("ServiceUrl");
        if (string.IsNullOrWhiteSpace(baseUrl)) baseUrl = _options.TranslationServiceUrl;
        if (string.IsNullOrWhiteSpace(baseUrl))
            throw new InvalidOperationException("No translation service URL is configured.");
        // Trimming trailing slashes avoids a double slash: a base of "svc/" with path
        // "v1/validate" becomes "svc/v1/validate".
        using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl.TrimEnd('/') + "/" + path) { Content = JsonContent.Create(body) };
        // The value uses the custom "ApiKey <key>" form, and TryAddWithoutValidation adds it
        // without the header's format checks.
        request.Headers.TryAddWithoutValidation("Authorization", "ApiKey " + credentials.Values.GetValueOrDefault("ApiKey"));
        return await _httpClientFactory.CreateClient(nameof(MachineTranslationServiceProvider)).SendAsync(request, ct);
    }

    /// <summary>
    /// Only the translations list is read from the response JSON.
    /// </summary>
    private sealed record TranslateResponse(List<string>? Translations);
}

/// <summary>The registered translation providers, found by id ignoring case.</summary>
public sealed class ProviderCatalog : IProviderCatalog
{
    private readonly IReadOnlyList<ITranslationProvider> _providers;

    public ProviderCatalog(IEnumerable<ITranslationProvider> providers) => _providers = providers.ToList();

    public IReadOnlyList<ITranslationProvider> GetAll() => _providers;

    public ITranslationProvider? GetById(string providerId) =>
        _providers.FirstOrDefault(p => p.ProviderId.Equals(providerId, StringComparison.OrdinalIgnoreCase));
}
