/*
 * Defines the JSON shapes for submitting a translation job and for the audit pages that list jobs
 * and show one job's items. Statuses are strings here rather than enums, and PagedAuditJobDto
 * carries the same paging values that PagedResult computes. AuditJobDetailDto adds the item list
 * to the summary fields it inherits.
 */
namespace OptiLanguageMaster.Cms.Dtos;

public sealed class SubmitJobRequest
{
    public string SourceLanguage { get; init; } = "";
    public string TargetLanguage { get; init; } = "";
    public List<SubmitJobItem> Items { get; init; } = new();
    public string? JobName { get; init; }
    public string? ProviderSourceLanguage { get; init; }
    public string? ProviderTargetLanguage { get; init; }
}

public sealed class SubmitJobItem
{
    public int ContentId { get; init; }
    /// <summary>
    /// A per-item provider id, so one request can route items to different providers.
    /// </summary>
    public string? ProviderId { get; init; }
    public string? PublishState { get; init; }
    public bool TranslateName { get; init; }
    /// <summary>
    /// TranslateName and TranslateSlug match the job item flags that add the name and URL-segment
    /// units.
    /// </summary>
    public bool TranslateSlug { get; init; }
}

public sealed class SubmitJobResponse
{
    public Guid JobId { get; init; }
    public string Status { get; init; } = "";
    public int TotalItems { get; init; }
}

public sealed class PagedAuditJobDto
{
    public List<AuditJobDto> Items { get; init; } = new();
    public int TotalCount { get; init; }
    public int Page { get; init; }
    public int PageSize { get; init; }
    /// <summary>
    /// These three are plain settable values here, not derived as in PagedResult.
    /// </summary>
    public int TotalPages { get; init; }
    public bool HasPreviousPage { get; init; }
    public bool HasNextPage { get; init; }
}

public class AuditJobDto
{
    public Guid JobId { get; init; }
    public string? JobName { get; init; }
    public string CreatedBy { get; init; } = "";
    public DateTime CreatedAt { get; init; }
    public string SourceLanguage { get; init; } = "";
    public string TargetLanguage { get; init; } = "";
    public string Status { get; init; } = "";
    public int TotalItems { get; init; }
    public int CompletedItems { get; init; }
    public int FailedItems { get; init; }
    public int CachedItems { get; init; }
}

public sealed class AuditJobDetailDto : AuditJobDto
{
    public List<AuditJobItemDto> Items { get; init; } = new();
}

public sealed class AuditJobItemDto
{
    public Guid ItemId { get; init; }
    public int ContentId { get; init; }
    public Guid ContentGuid { get; init; }
    public string? ItemName { get; init; }
    public string Status { get; init; } = "";
    public string? AssignedProviderId { get; init; }
    /// <summary>
    /// Beside AssignedProviderId, so the planned and the used provider can be shown side by side.
    /// </summary>
    public string? ActualProviderId { get; init; }
    public string? ErrorDetail { get; init; }
    /// <summary>
    /// Nullable, so it can be left unset as well as true or false.
    /// </summary>
    public bool? HasCacheEntry { get; init; }
}
