using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Core.Services;

/// <summary>Chooses the translation provider for a language pair from the routing rules.</summary>
public static class RoutingRuleEvaluator
{
    /// <summary>
    /// The first enabled rule, in Order, whose languages match (a null language matches any) and
    /// whose provider is enabled wins. With no such rule, the first enabled provider by id is used,
    /// and null is returned when none is enabled.
    /// </summary>
    public static string? Resolve(IEnumerable<TranslationRoutingRule> rules, IReadOnlySet<string> enabledProviders,
        string sourceLanguage, string targetLanguage)
    {
        var rule = rules
            .Where(r => r.IsEnabled && enabledProviders.Contains(r.ProviderId))
            .OrderBy(r => r.Order)
            .FirstOrDefault(r => LanguageMatches(r.SourceLanguage, sourceLanguage) && LanguageMatches(r.TargetLanguage, targetLanguage));
        return rule?.ProviderId ?? enabledProviders.Order(StringComparer.OrdinalIgnoreCase).FirstOrDefault();
    }

    private static bool LanguageMatches(string? ruleLanguage, string language) =>
        ruleLanguage is null || ruleLanguage.Equals(language, StringComparison.OrdinalIgnoreCase);
}
