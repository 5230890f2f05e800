/*
 * Defines the JSON shapes for translation projects: creating one with items, adding items, running
 * it into jobs, asking which projects already hold given content ids, and the summary and detail
 * views. Ids and guids are strings in the views while the models use Guid. ProjectItemRequest
 * carries the same per-item choices as a job item, a language pair, publish state, name and slug
 * flags and an optional provider, so a run can turn project items into job items. ProjectDetailDto
 * adds the item list to the summary fields it inherits.
 */
namespace OptiLanguageMaster.Cms.Dtos;

public sealed class CreateProjectRequest
{
    public string Name { get; init; } = "";
    public List<ProjectItemRequest> Items { get; init; } = new();
}

public sealed class AddProjectItemsRequest
{
    public List<ProjectItemRequest> Items { get; init; } = new();
}

public sealed class ProjectItemRequest
{
    public int ContentId { get; init; }
    public string? ContentName { get; init; }
    public string SourceLanguage { get; init; } = "";
    public string TargetLanguage { get; init; } = "";
    public string? PublishState { get; init; }
    public bool TranslateName { get; init; }
    public bool TranslateSlug { get; init; }
    public string? ProviderId { get; init; }
    public string? ProviderTargetLanguage { get; init; }
}

public sealed class RunProjectResponse
{
    /// <summary>
    /// A list, so one run can return several job ids.
    /// </summary>
    public List<string> JobIds { get; init; } = new();
    public int TotalItems { get; init; }
}

public sealed class ProjectMembershipRequest
{
    public List<int> ContentIds { get; init; } = new();
}

public sealed class ProjectMembershipItem
{
    public int ContentId { get; init; }
    /// <summary>
    /// Each pair carries the id of the project item that holds it.
    /// </summary>
    public List<LanguagePairDto> LanguagePairs { get; init; } = new();
}

public sealed class LanguagePairDto
{
    public string Source { get; init; } = "";
    public string Target { get; init; } = "";
    /// <summary>
    /// Nullable, since a pair can also be sent without an item.
    /// </summary>
    public string? ItemId { get; init; }
}

public class ProjectSummaryDto
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Status { get; init; } = "";
    public string? CreatedBy { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime? CompletedAt { get; init; }
    public int ItemCount { get; init; }
    public List<LanguagePairDto> LanguagePairs { get; init; } = new();
}

public sealed class ProjectDetailDto : ProjectSummaryDto
{
    public List<ProjectItemDto> Items { get; init; } = new();
}

public sealed class ProjectItemDto
{
    public string Id { get; init; } = "";
    public int ContentId { get; init; }
    public string ContentGuid { get; init; } = "";
    public string? ContentName { get; init; }
    public string SourceLanguage { get; init; } = "";
    public string TargetLanguage { get; init; } = "";
    public string? PublishState { get; init; }
    public bool TranslateName { get; init; }
    public bool TranslateSlug { get; init; }
    public string? ProviderId { get; init; }
    /// <summary>
    /// Kept apart from ProviderId, which holds the provider chosen for the item.
    /// </summary>
    public string? ResolvedProviderId { get; init; }
    public DateTime AddedAt { get; init; }
    public string? ContentTypeName { get; init; }
    /// <summary>
    /// An ordered list of names, empty by default.
    /// </summary>
    public List<string> AncestorPath { get; init; } = new();
    /// <summary>
    /// Nullable, so the view can leave the translation state unset.
    /// </summary>
    public bool? IsTranslated { get; init; }
    public string? ProviderTargetLanguage { get; init; }
}
