/*
 * Holds provider-side models: the stored credential record with its enabled, configured and
 * validation state, the fields a provider asks for with their input hints, the credentials passed
 * to a translation call, the result of a validation, and a routing rule. The job processor uses a
 * provider only when its record is both enabled and configured, and RoutingRuleEvaluator picks a
 * provider by rule Order and language match.
 */
namespace OptiLanguageMaster.Core.Models;

/// <summary>A provider's stored values and state, as the credential store keeps them.</summary>
public sealed class ProviderCredentialRecord
{
    public string ProviderId { get; init; } = "";
    public IReadOnlyDictionary<string, string> Values { get; init; } = new Dictionary<string, string>();
    public bool IsConfigured { get; init; }
    /// <summary>
    /// The processor needs both IsEnabled and IsConfigured true before it calls the provider.
    /// </summary>
    public bool IsEnabled { get; init; }
    public DateTime? LastValidated { get; init; }
    public bool ValidationFailed { get; init; }
    public string? ValidationError { get; init; }
}

/// <summary>A credential or configuration field that a provider asks for.</summary>
public sealed class ProviderCredentialField
{
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public bool IsSecret { get; init; }
    public bool IsRequired { get; init; }
    public string? Placeholder { get; init; }
    /// <summary>
    /// Defaults to "text" when a provider sets no type.
    /// </summary>
    public string FieldType { get; init; } = "text";
    public string? DefaultValue { get; init; }
    /// <summary>
    /// Min, Max and Step stay null unless the provider sets them.
    /// </summary>
    public double? Min { get; init; }
    public double? Max { get; init; }
    public double? Step { get; init; }
    public IReadOnlyList<ProviderFieldOption>? Options { get; init; }
}

public sealed record ProviderFieldOption(string Value, string Label);

public sealed class ProviderCredentials
{
    public string ProviderId { get; init; } = "";
    public IReadOnlyDictionary<string, string> Values { get; init; } = new Dictionary<string, string>();
}

public sealed class ProviderValidationResult
{
    public bool IsValid { get; init; }
    public string? Error { get; init; }

    public static ProviderValidationResult Success() => new() { IsValid = true };
    /// <summary>
    /// Leaves IsValid false and keeps the message, which may be null.
    /// </summary>
    public static ProviderValidationResult Failure(string? error) => new() { IsValid = false, Error = error };
}

public sealed class TranslationRoutingRule
{
    public Guid Id { get; init; }
    /// <summary>
    /// Rules are tried in ascending Order and the first enabled match with an enabled provider
    /// wins.
    /// </summary>
    public int Order { get; init; }
    public string? Label { get; init; }
    /// <summary>
    /// Null matches any language; otherwise the match ignores case.
    /// </summary>
    public string? SourceLanguage { get; init; }
    public string? TargetLanguage { get; init; }
    public string ProviderId { get; init; } = "";
    public bool IsEnabled { get; init; }
}
