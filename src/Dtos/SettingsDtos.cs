/*
 * Defines the JSON shapes for the settings pages: each provider's state with its credential and
 * configuration fields and current values, the requests to save or test credentials, the
 * routing-rule list and the language list. CredentialFieldDto mirrors ProviderCredentialField
 * without IsRequired, and RoutingRuleDto mirrors TranslationRoutingRule field for field.
 */
namespace OptiLanguageMaster.Cms.Dtos;

public sealed class ProviderInfoDto
{
    public string ProviderId { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public bool IsConfigured { get; init; }
    public bool IsEnabled { get; init; }
    public DateTime? LastValidated { get; init; }
    public bool ValidationFailed { get; init; }
    public string? ValidationError { get; init; }
    public List<CredentialFieldDto> Fields { get; init; } = new();
    public List<CredentialFieldDto> ConfigFields { get; init; } = new();
    /// <summary>
    /// Configuration values and non-secret credential values are sent in two separate dictionaries.
    /// </summary>
    public Dictionary<string, string> ConfigValues { get; init; } = new();
    public Dictionary<string, string> NonSecretCredentialValues { get; init; } = new();
}

public sealed class CredentialFieldDto
{
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public bool IsSecret { get; init; }
    public string? Placeholder { get; init; }
    public string FieldType { get; init; } = "text";
    public string? DefaultValue { get; init; }
    public double? Min { get; init; }
    public double? Max { get; init; }
    public double? Step { get; init; }
    /// <summary>
    /// Null when the field has no fixed options.
    /// </summary>
    public List<FieldOptionDto>? Options { get; init; }
}

public sealed class FieldOptionDto
{
    public string Value { get; init; } = "";
    public string Label { get; init; } = "";
}

public sealed class SaveCredentialsRequest
{
    public bool IsEnabled { get; init; }
    /// <summary>
    /// IsEnabled is saved together with the values in one request.
    /// </summary>
    public Dictionary<string, string> Values { get; init; } = new();
}

public sealed class TestCredentialsRequest
{
    /// <summary>
    /// Carries only values, so a test does not change the enabled flag.
    /// </summary>
    public Dictionary<string, string> Values { get; init; } = new();
}

public sealed class TestCredentialsResponse
{
    public bool Success { get; init; }
    public string? Error { get; init; }
}

public sealed class SaveRoutingRulesRequest
{
    public List<RoutingRuleDto> Rules { get; init; } = new();
}

public sealed class RoutingRuleDto
{
    public Guid Id { get; init; }
    public int Order { get; init; }
    public string? Label { get; init; }
    /// <summary>
    /// Null languages match any language when RoutingRuleEvaluator resolves a provider.
    /// </summary>
    public string? SourceLanguage { get; init; }
    public string? TargetLanguage { get; init; }
    public string ProviderId { get; init; } = "";
    public bool IsEnabled { get; init; }
}

public sealed class LanguageDto
{
    public string Code { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public bool IsEnabled { get; init; }
}
