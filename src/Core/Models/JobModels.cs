/*
 * Holds the records of translation jobs and their items, the filter and paged result for listing
 * jobs, and translation projects with their items and language pairs. The job processor reads a
 * job's languages and each item's content id, guid, flags, publish state and assigned provider,
 * and the store keeps the counters and statuses the processor writes. PagedResult derives its page
 * count and navigation flags from TotalCount, Page and PageSize.
 */
using OptiLanguageMaster.Core.Enums;

namespace OptiLanguageMaster.Core.Models;

public sealed class TranslationJob
{
    public Guid JobId { get; init; }
    public string? JobName { get; init; }
    public string CreatedBy { get; init; } = "";
    public DateTime CreatedAt { get; init; }
    public string SourceLanguage { get; init; } = "";
    public string TargetLanguage { get; init; } = "";
    /// <summary>
    /// When set, this and ProviderTargetLanguage replace the codes sent to the provider; the stored
    /// version is still written in TargetLanguage.
    /// </summary>
    public string? ProviderSourceLanguage { get; init; }
    public string? ProviderTargetLanguage { get; init; }
    public TranslationJobStatus Status { get; init; }
    /// <summary>
    /// Completed, failed and cached counts are written as running totals after each item, so
    /// mid-run they can sum to less than this.
    /// </summary>
    public int TotalItems { get; init; }
    public int CompletedItems { get; init; }
    public int FailedItems { get; init; }
    public int CachedItems { get; init; }
    public string? HangfireJobId { get; init; }
}

public sealed class TranslationJobItem
{
    public Guid ItemId { get; init; }
    public Guid JobId { get; init; }
    public int ContentId { get; init; }
    /// <summary>
    /// Guid.Empty turns off both the translation-memory lookup and the save for this item.
    /// </summary>
    public Guid ContentGuid { get; init; }
    public string? ItemName { get; init; }
    /// <summary>
    /// "Published" or "Publish", in any case, makes the processor publish the target version; any
    /// other value, null included, checks it in.
    /// </summary>
    public string? PublishState { get; init; }
    /// <summary>
    /// When null and the memory misses, the item fails with a routing error.
    /// </summary>
    public string? AssignedProviderId { get; init; }
    public string? ActualProviderId { get; init; }
    public bool TranslateName { get; init; }
    public bool TranslateSlug { get; init; }
    public TranslationJobItemStatus Status { get; init; }
    public string? ErrorDetail { get; init; }
}

public sealed class JobFilter
{
    public string? TargetLanguage { get; init; }
    public string? Status { get; init; }
    public string? Editor { get; init; }
    public DateTime? From { get; init; }
    public DateTime? To { get; init; }
    public int Page { get; init; } = 1;
    public int PageSize { get; init; } = 20;
}

public sealed class PagedResult<T>
{
    public IReadOnlyList<T> Items { get; init; } = Array.Empty<T>();
    public int TotalCount { get; init; }
    public int Page { get; init; }
    public int PageSize { get; init; }
    /// <summary>
    /// Ceiling division: 45 items at 20 per page gives (45 + 19) / 20 = 3 pages; a PageSize of zero
    /// or less gives 0.
    /// </summary>
    public int TotalPages => PageSize <= 0 ? 0 : (TotalCount + PageSize - 1) / PageSize;
    public bool HasPreviousPage => Page > 1;
    /// <summary>
    /// With zero pages this is false for any Page.
    /// </summary>
    public bool HasNextPage => Page < TotalPages;
}

public sealed class TranslationProject
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    /// <summary>
    /// Status is a string here, defaulting to InProgress, not a TranslationJobStatus.
    /// </summary>
    public string Status { get; init; } = "InProgress";
    public string? CreatedBy { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public int ItemCount { get; init; }
    public IReadOnlyList<LanguagePair> LanguagePairs { get; init; } = Array.Empty<LanguagePair>();
}

public sealed record LanguagePair(string Source, string Target);

public sealed class ProjectItem
{
    public Guid Id { get; init; }
    public Guid ProjectId { get; init; }
    public int ContentId { get; init; }
    public Guid ContentGuid { get; init; }
    public string? ContentName { get; init; }
    public string SourceLanguage { get; init; } = "";
    public string TargetLanguage { get; init; } = "";
    public string? PublishState { get; init; }
    public bool TranslateName { get; init; }
    public bool TranslateSlug { get; init; }
    public string? ProviderId { get; init; }
    public string? ProviderTargetLanguage { get; init; }
    public DateTime AddedAt { get; init; }
}
