namespace OptiLanguageMaster.Infrastructure.Options;

public sealed class OptiLanguageMasterOptions
{
    /// <summary>PostgreSQL connection for jobs, projects, credentials, rules and the translation memory.</summary>
    public string SqlConnectionString { get; set; } = "";

    /// <summary>Base URL of the machine-translation service, used when a provider's ServiceUrl is not set.</summary>
    public string TranslationServiceUrl { get; set; } = "";
}
