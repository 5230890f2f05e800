/*
 * Defines the JSON shapes for the content tree: site entries, tree nodes with their property
 * descriptors, and the request and answers for translation status. NodeType and BlockSource are
 * strings here while TranslationTreeNode uses enums.
 */
namespace OptiLanguageMaster.Cms.Dtos;

public sealed class SiteInfoDto
{
    public string SiteId { get; init; } = "";
    public string Name { get; init; } = "";
    public int StartPageId { get; init; }
}

public sealed class TreeNodeDto
{
    public int ContentId { get; init; }
    public Guid ContentGuid { get; init; }
    public string Name { get; init; } = "";
    public string ContentTypeName { get; init; } = "";
    public string NodeType { get; init; } = "";
    public bool IsSharedBlock { get; init; }
    public int SharedBlockUsageCount { get; init; }
    public string BlockSource { get; init; } = "";
    public bool IsAlreadyTranslated { get; init; }
    public bool HasChildren { get; init; }
    public List<PropertyDescriptorDto> Properties { get; init; } = new();
}

public sealed class PropertyDescriptorDto
{
    public string Name { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string TypeName { get; init; } = "";
    public bool IsTranslatable { get; init; }
    public string? CurrentValuePreview { get; init; }
}

public sealed class TranslationStatusRequest
{
    public List<int> ContentIds { get; init; } = new();
    /// <summary>
    /// One target language applies to every id in ContentIds.
    /// </summary>
    public string TargetLanguage { get; init; } = "";
}

public sealed class TranslationStatusItem
{
    public int ContentId { get; init; }
    public bool IsTranslated { get; init; }
}
