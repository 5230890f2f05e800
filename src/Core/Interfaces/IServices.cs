/*
 * Declares the contracts the translation pipeline calls into: machine-translation providers that
 * validate credentials and translate ordered segment lists, a catalog that finds providers by id,
 * a filter and a reader that pick the translatable units of a content item, and a tree service for
 * browsing pages and blocks with their per-language status. The job processor reads an item's
 * units through IContentPropertyReader, resolves the provider with IProviderCatalog.GetById and
 * maps each TranslateAsync answer back to its unit by index.
 */
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Core.Interfaces;

/// <summary>A machine-translation service that jobs can be routed to.</summary>
public interface ITranslationProvider
{
    string ProviderId { get; }
    string DisplayName { get; }
    IReadOnlyList<ProviderCredentialField> CredentialFields { get; }
    IReadOnlyList<ProviderCredentialField> ConfigurationFields { get; }
    Task<ProviderValidationResult> ValidateCredentialsAsync(ProviderCredentials credentials, CancellationToken ct = default);
    /// <summary>Translates the texts in order; each answer stands at the index of its text.</summary>
    Task<IReadOnlyList<string>> TranslateAsync(ProviderCredentials credentials, IReadOnlyList<TranslationSegment> segments,
        string sourceLanguage, string targetLanguage, CancellationToken ct = default);
}

/// <summary>
/// The job processor sets IsHtml when the unit's content type is Html, so the provider is told
/// which texts carry tags.
/// </summary>
public sealed record TranslationSegment(string Text, bool IsHtml);

public interface IProviderCatalog
{
    IReadOnlyList<ITranslationProvider> GetAll();
    ITranslationProvider? GetById(string providerId);
}

public interface IPropertyTranslatabilityFilter
{
    bool IsTranslatable(ContentPropertyInfo property);
}

public interface IContentPropertyReader
{
    /// <summary>
    /// The job processor passes an item's TranslateName and TranslateSlug flags here, and writes
    /// units named PageName and PageURLSegment back to the content's name and URL segment.
    /// </summary>
    Task<IReadOnlyList<ContentProperty>> GetTranslatablePropertiesAsync(int contentId, string sourceLanguage,
        bool includeName = false, bool includeSlug = false, CancellationToken ct = default);
}

public interface ITranslationContentTreeService
{
    Task<IReadOnlyList<TranslationTreeNode>> GetRootPagesAsync(string sourceLanguage, CancellationToken ct = default);
    Task<IReadOnlyList<TranslationTreeNode>> GetChildPagesAsync(ContentIdentifier page, string sourceLanguage, CancellationToken ct = default);
    Task<IReadOnlyList<TranslationTreeNode>> GetPageBlocksAsync(ContentIdentifier page, string sourceLanguage, CancellationToken ct = default);
    /// <summary>
    /// ContentIdentifier is a record, so keys compare by Id, WorkId and ProviderName rather than by
    /// reference.
    /// </summary>
    Task<IReadOnlyDictionary<ContentIdentifier, bool>> GetTranslationStatusAsync(IReadOnlyList<ContentIdentifier> identifiers,
        string targetLanguage, CancellationToken ct = default);
}
