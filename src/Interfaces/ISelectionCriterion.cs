using System.Text.Json;
using EPiServer;
using EPiServer.Core;

namespace OptiLanguageMaster.Cms.Interfaces;

/// <summary>One rule of a selection query, found by its id; content is selected when every rule matches.</summary>
public interface ISelectionCriterion
{
    string CriterionId { get; }
    bool Matches(IContent content, SelectionQueryContext context);
}

public sealed class SelectionQueryContext
{
    public string SourceLanguage { get; init; } = "";
    public string TargetLanguage { get; init; } = "";
    public JsonElement Parameters { get; init; }
    public IContentRepository ContentRepository { get; init; } = null!;
    public int? RootContentId { get; init; }
    public bool IsInlineBlock { get; init; }
    public string? CatalogContentType { get; init; }
}

/// <summary>Walks a commerce catalog, which lies outside the content tree. This host has none.</summary>
public interface ICatalogSelectionWalker
{
    IEnumerable<CatalogWalkItem> WalkAll(string language);
}

public sealed class CatalogWalkItem
{
    public IContent Content { get; init; } = null!;
    public string CatalogNodeType { get; init; } = "";
    public IReadOnlyList<int> AncestorIds { get; init; } = Array.Empty<int>();
}
