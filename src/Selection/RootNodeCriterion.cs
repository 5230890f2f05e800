using System.Text.Json;
using EPiServer.Core;
using OptiLanguageMaster.Cms.Interfaces;

namespace OptiLanguageMaster.Cms.Selection;

/// <summary>Matches the content given by "rootContentId" and everything below it.</summary>
public sealed class RootNodeCriterion : ISelectionCriterion
{
    public string CriterionId => "root-node";

    public bool Matches(IContent content, SelectionQueryContext context)
    {
        if (context.RootContentId is not int rootId)
            return true;
        return content.ContentLink.ID == rootId
               || context.ContentRepository.GetAncestors(content.ContentLink).Any(a => a.ContentLink.ID == rootId);
    }
}

/// <summary>
/// Matches pages at most "maxDepth" levels below the root (the query's root node, else the site's
/// start page); the root itself is depth 0. Content that is not a page has no tree depth and passes.
/// </summary>
public sealed class TreeDepthCriterion : ISelectionCriterion
{
    private readonly EPiServer.Web.ISiteDefinitionRepository _sites;

    public TreeDepthCriterion(EPiServer.Web.ISiteDefinitionRepository sites) => _sites = sites;

    public string CriterionId => "tree-depth";

    public bool Matches(IContent content, SelectionQueryContext context)
    {
        if (content is not PageData)
            return true;
        if (context.Parameters.ValueKind != JsonValueKind.Object
            || !context.Parameters.TryGetProperty("maxDepth", out var max) || !max.TryGetInt32(out var maxDepth))
            return true;

        var rootId = context.RootContentId
                     ?? _sites.List().Select(s => s.StartPage.ID).FirstOrDefault(id => id > 0, ContentReference.RootPage.ID);
        if (content.ContentLink.ID == rootId)
            return true;
        var ancestorIds = context.ContentRepository.GetAncestors(content.ContentLink).Select(a => a.ContentLink.ID).ToList();
        var depth = ancestorIds.IndexOf(rootId) + 1;
        return depth > 0 && depth <= maxDepth;
    }
}
