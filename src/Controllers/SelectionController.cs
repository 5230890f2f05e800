/*
 * Finds content that satisfies a set of selection criteria in a source language and reports the
 * matches with their parent chains. Query validates both languages and maps criterion ids to
 * registered criteria, ignoring case. It reads an optional root content id from a "root-node"
 * criterion. Then, on a thread-pool task, it walks each child of the root page except the
 * wastebasket, with blocks from content areas and XHTML fragments, followed by every catalog
 * walker. Each item must pass all criteria, and ids with no registered criterion pass. The walkers
 * fill shared lists of match ids and ancestor chains, and the response returns the ids with the
 * union of ancestors, or just the count in preview mode.
 */
using System.Reflection;
using System.Text.Json;
using EPiServer;
using EPiServer.Core;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

using OptiLanguageMaster.Cms.Interfaces;
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Cms.Controllers;

/// <summary>
/// API endpoints for selection criteria UI.
/// </summary>
[ApiController]
[Route("api/optilanguagemaster/selection")]
[Authorize(Policy = "OlmAccess")]
public sealed class SelectionController : ControllerBase
{
    /// <summary>
    /// Resolved by type name through reflection and null if the type or its property cannot be
    /// found, in which case GetInlineFragmentIds yields nothing and inline blocks are never
    /// evaluated.
    /// </summary>
    private static readonly PropertyInfo? XhtmlFragmentsProp =
        Type.GetType("EPiServer.Core.XhtmlString, EPiServer")?.GetProperty("Fragments");

    private readonly IEnumerable<ISelectionCriterion> _criteria;
    private readonly IContentRepository _contentRepository;
    private readonly IEnumerable<ICatalogSelectionWalker> _catalogWalkers;

    public SelectionController(
        IEnumerable<ISelectionCriterion> criteria,
        IContentRepository contentRepository,
        IEnumerable<ICatalogSelectionWalker> catalogWalkers)
    {
        _criteria = criteria;
        _contentRepository = contentRepository;
        _catalogWalkers = catalogWalkers;
    }

    /// <summary>
    /// Executes a selection query and returns matching content IDs.
    /// </summary>
    [HttpPost("query")]
    public async Task<IActionResult> Query([FromBody] SelectionQuery query, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(query.SourceLanguage))
            return BadRequest(new { error = "sourceLanguage is required." });
        if (string.IsNullOrWhiteSpace(query.TargetLanguage))
            return BadRequest(new { error = "targetLanguage is required." });

        // ToDictionary throws if two registered criteria share an id that differs only in case.
        var criterionMap = _criteria.ToDictionary(c => c.CriterionId, StringComparer.OrdinalIgnoreCase);

        int? rootContentId = null;
        // Only the first root-node criterion supplies the root id, and a zero or negative value
        // leaves it null. GetInt32 throws if the property is not a JSON number that fits in an
        // int.
        var rootPageParam = query.Criteria.FirstOrDefault(c => c.Id.Equals("root-node", StringComparison.OrdinalIgnoreCase));
        if (rootPageParam?.Parameters.TryGetProperty("rootContentId", out var rootContentIdElement) == true)
        {
            var rootContentIdValue = rootContentIdElement.GetInt32();
            if (rootContentIdValue > 0) rootContentId = rootContentIdValue;
        }

        var matching = new List<int>();
        var seenBlocks = new HashSet<int>();
        var matchAncestors = new Dictionary<int, List<int>>(); // matchId → ancestor chain
        var debugCounters = new int[] { 0, 0, 0, 0, 0, 0 };

        // Walk all children of the root page, skipping the wastebasket
        var rootPages = _contentRepository
            .GetChildren<PageData>(ContentReference.RootPage, LanguageSelector.AutoDetect())
            .Where(p => p.ContentLink.ID != ContentReference.WasteBasket.ID)
            .ToList();

        // The walk is synchronous, so it runs as a single task off the request thread, and the
        // shared lists are only touched by that task. The token passed here only stops a task that
        // has not started; once running, the loops check it themselves and return early, and
        // whatever was gathered so far is still sent below.
        await Task.Run(() =>
        {
            foreach (var rootPage in rootPages)
            {
                // Each top-level page starts with an empty ancestor path, so a matching top-level
                // page gets an empty chain.
                WalkRecursive(rootPage.ContentLink, query, criterionMap, matching, seenBlocks, rootContentId, ct, debugCounters, matchAncestors, new List<int>());
            }

            // Walk catalog content (not in content tree)
            foreach (var walker in _catalogWalkers)
            {
                foreach (var walkItem in walker.WalkAll(query.SourceLanguage))
                {
                    // Break leaves only this walker's loop; the next walker still starts and stops
                    // at its first item.
                    if (ct.IsCancellationRequested) break;
                    var item = walkItem.Content;
                    if (MatchesCatalog(item, walkItem.CatalogNodeType, query, criterionMap))
                    {
                        var matchId = item.ContentLink.ID;
                        matching.Add(matchId);
                        // Catalog matches take their chain from the walker rather than from the
                        // page walk, and they are not checked against seenBlocks.
                        matchAncestors[matchId] = walkItem.AncestorIds.ToList();
                    }
                }
            }
        }, ct);

        // Preview still performs the full walk and only drops the id lists from the response.
        if (query.PreviewOnly)
        {
            return Ok(new { contentIds = Array.Empty<int>(), count = matching.Count, ancestorPageIds = Array.Empty<int>() });
        }

        // Collect the union of all ancestor chains.
        var includedParentIds = new HashSet<int>();
        // A parent shared by many matches appears once in the union; HashSet order is not
        // guaranteed.
        foreach (var chain in matchAncestors.Values)
            foreach (var id in chain)
                includedParentIds.Add(id);

        return Ok(new { contentIds = matching, count = matching.Count, ancestorPageIds = includedParentIds.ToArray() });
    }

    /// <summary>
    /// Walk content tree, evaluating each content item and its blocks (XhtmlString, ContentArea).
    /// </summary>
    private void WalkRecursive(
        ContentReference start,
        SelectionQuery query,
        Dictionary<string, ISelectionCriterion> criterionMap,
        List<int> matching,
        HashSet<int> seenBlocks,
        int? rootContentId,
        CancellationToken ct,
        int[] debugCounters,
        Dictionary<int, List<int>> matchAncestors,
        List<int> ancestorPath)
    {
        if (ct.IsCancellationRequested) return;

        // Language-specific selector - fails if content not in this language
        if (!_contentRepository.TryGet<IContentData>(start,
            new LanguageSelector(query.SourceLanguage), out var pageContent)) return;

        if (pageContent is not IContent page) return;

        var pageId = page.ContentLink.ID;

        if (Matches(page, query, criterionMap, rootContentId))
        {
            matching.Add(pageId);
            // The same path list instance is stored for several matches; this holds because paths
            // are never changed after being passed down, and children get a copy.
            matchAncestors[pageId] = ancestorPath;
        }

        if (ct.IsCancellationRequested) return;

        // The path for this node and all content below it.
        var childAncestorPath = new List<int>(ancestorPath) { pageId };

        // Example: top-level page 5 with child 9 gives blocks on 5 the chain [5], page 9 the chain
        // [5], and blocks on 9 the chain [5, 9]. Content-area blocks run before XHTML blocks, and
        // both run before children. Through seenBlocks, a block used on several pages is credited
        // only to the first page that reaches it.
        EvaluateContentAreaBlocks(pageContent, page, query, criterionMap, matching, seenBlocks, rootContentId, ct, matchAncestors, childAncestorPath);
        EvaluateXhtmlBlocks(pageContent, page, query, criterionMap, matching, seenBlocks, rootContentId, ct, matchAncestors, childAncestorPath);

        foreach (var child in _contentRepository.GetChildren<IContent>(start,
            new LanguageSelector(query.SourceLanguage)))
        {
            // Recursion depth equals the depth of the content tree.
            WalkRecursive(child.ContentLink, query, criterionMap, matching, seenBlocks, rootContentId, ct, debugCounters, matchAncestors, childAncestorPath);
        }
    }

    /// <summary>
    /// Scan XhtmlString properties for inline ContentFragments
    /// that match a selection criterion. Fragment ContentLinks in XHTML point
    /// directly to the block (not through content areas).
    /// </summary>
    private void EvaluateXhtmlBlocks(
        IContentData page, IContent owningPage, SelectionQuery query,
        Dictionary<string, ISelectionCriterion> criterionMap,
        List<int> matching, HashSet<int> seenBlocks, int? rootContentId, CancellationToken ct,
        Dictionary<int, List<int>> matchAncestors, List<int> ancestorPath)
    {
        foreach (var prop in page.Property)
        {
            if (ct.IsCancellationRequested) return;
            // Matched by exact runtime type name, so a property type with another name is not
            // scanned even if it holds XHTML.
            if (prop.GetType().Name != "PropertyXhtmlString") continue;

            foreach (var fragmentId in GetInlineFragmentIds(prop))
            {
                if (ct.IsCancellationRequested) return;
                // Add marks the fragment seen before it is loaded, so a fragment that fails to
                // load or is not localizable is not retried from another page. The content-area
                // path marks a block only after both checks.
                if (!seenBlocks.Add(fragmentId)) continue;

                // Only the source language is tried here, with no auto-detect fallback as in the
                // content-area path.
                if (!_contentRepository.TryGet<IContent>(new ContentReference(fragmentId),
                    new LanguageSelector(query.SourceLanguage), out var block))
                    continue;

                if (block is not ILocalizable) continue;

                if (MatchesBlock(block, owningPage, query, criterionMap, rootContentId, isInlineBlock: true))
                {
                    matching.Add(fragmentId);
                    matchAncestors[fragmentId] = ancestorPath;
                }
            }
        }
    }

    /// <summary>
    /// Lazily yields the ids of ContentFragment entries with a positive ContentLink id. It yields
    /// nothing when the value is null, the reflected property is missing, or Fragments is not
    /// enumerable.
    /// </summary>
    private static IEnumerable<int> GetInlineFragmentIds(PropertyData property)
    {
        var value = property.Value;
        if (value is null) yield break;

        // Enumerate fragments via reflection
        if (XhtmlFragmentsProp?.GetValue(value) is not System.Collections.IEnumerable fragments)
            yield break;

        foreach (var fragment in fragments)
        {
            // ContentFragment type: has ContentLink (ContentReference) property
            if (fragment?.GetType().Name != "ContentFragment") continue;
            var contentLink = fragment.GetType().GetProperty("ContentLink")?.GetValue(fragment) as ContentReference;
            if (contentLink is not null && contentLink.ID > 0)
                yield return contentLink.ID;
        }
    }

    /// <summary>
    /// Scan content areas for localizable blocks that match the selection criteria.
    /// </summary>
    private void EvaluateContentAreaBlocks(
        IContentData page, IContent owningPage, SelectionQuery query,
        Dictionary<string, ISelectionCriterion> criterionMap,
        List<int> matching, HashSet<int> seenBlocks, int? rootContentId, CancellationToken ct,
        Dictionary<int, List<int>> matchAncestors, List<int> ancestorPath)
    {
        foreach (var prop in page.Property)
        {
            if (ct.IsCancellationRequested) return;
            if (prop.IsMetaData) continue;
            if (prop.Value is not ContentArea area) continue;

            // A null Items collection is treated as empty.
            foreach (var item in area.Items ?? new List<ContentAreaItem>())
            {
                if (ct.IsCancellationRequested) return;
                var blockRef = item.ContentLink;
                if (ContentReference.IsNullOrEmpty(blockRef)) continue;
                // Only checked here; the block is marked seen after it loads and proves
                // localizable, so an earlier failure does not stop a later page from trying it.
                if (seenBlocks.Contains(blockRef.ID)) continue;

                // Try language-specific block first, then auto-detect
                if (!(_contentRepository.TryGet<IContent>(blockRef,
                    new LanguageSelector(query.SourceLanguage), out var block) ||
                    _contentRepository.TryGet<IContent>(blockRef, LanguageSelector.AutoDetect(), out block)))
                    continue;

                if (block is not ILocalizable) continue;
                seenBlocks.Add(blockRef.ID);

                if (MatchesBlock(block, owningPage, query, criterionMap, rootContentId))
                {
                    matching.Add(block.ContentLink.ID);
                    matchAncestors[block.ContentLink.ID] = ancestorPath;
                }
            }
        }
    }

    /// <summary>
    /// With an empty criteria list All returns true, so every page reached matches. A criterion id
    /// with no registered criterion also passes rather than failing the item.
    /// </summary>
    private bool Matches(
        IContent content,
        SelectionQuery query,
        Dictionary<string, ISelectionCriterion> criterionMap,
        int? rootContentId,
        bool isInlineBlock = false)
    {
        // AND-match: content matches only if ALL criteria pass
        return query.Criteria.All(param =>
        {
            if (!criterionMap.TryGetValue(param.Id, out var criterion))
                return true;

            // A fresh context is built for each criterion so each one sees only its own
            // parameters.
            var context = new SelectionQueryContext
            {
                SourceLanguage = query.SourceLanguage,
                TargetLanguage = query.TargetLanguage,
                Parameters = param.Parameters,
                ContentRepository = _contentRepository,
                RootContentId = rootContentId,
                IsInlineBlock = isInlineBlock
            };

            return criterion.Matches(content, context);
        });
    }

    /// <summary>
    /// For blocks (XhtmlString fragments, ContentArea items): root-node uses the
    /// containing page's identity (e.g. the page that holds the XHTML editor).
    /// </summary>
    private bool MatchesBlock(
        IContent block,
        IContent owningPage,
        SelectionQuery query,
        Dictionary<string, ISelectionCriterion> criterionMap,
        int? rootContentId,
        bool isInlineBlock = false)
    {
        // Only root-node is checked against the owning page; every other criterion sees the block
        // itself.
        return query.Criteria.All(param =>
        {
            if (!criterionMap.TryGetValue(param.Id, out var criterion))
                return true;

            var contentForCheck = param.Id.Equals("root-node", StringComparison.OrdinalIgnoreCase)
                ? owningPage
                : block;

            var context = new SelectionQueryContext
            {
                SourceLanguage = query.SourceLanguage,
                TargetLanguage = query.TargetLanguage,
                Parameters = param.Parameters,
                ContentRepository = _contentRepository,
                RootContentId = rootContentId,
                IsInlineBlock = isInlineBlock
            };

            return criterion.Matches(contentForCheck, context);
        });
    }

    private bool MatchesCatalog(
        IContent content,
        string catalogNodeType,
        SelectionQuery query,
        Dictionary<string, ISelectionCriterion> criterionMap)
    {
        // Root-node and tree-depth pass before the registry lookup, so even registered criteria
        // with those ids are never called for catalog items. The context carries the catalog node
        // type but leaves RootContentId and IsInlineBlock unset.
        return query.Criteria.All(param =>
        {
            // Catalog items have no navigation root — root-node always passes.
            if (param.Id.Equals("root-node", StringComparison.OrdinalIgnoreCase))
                return true;

            // tree-depth always passes for catalog items
            if (param.Id.Equals("tree-depth", StringComparison.OrdinalIgnoreCase))
                return true;

            if (!criterionMap.TryGetValue(param.Id, out var criterion))
                return true;

            var context = new SelectionQueryContext
            {
                SourceLanguage = query.SourceLanguage,
                TargetLanguage = query.TargetLanguage,
                Parameters = param.Parameters,
                ContentRepository = _contentRepository,
                CatalogContentType = catalogNodeType
            };

            return criterion.Matches(content, context);
        });
    }
}
