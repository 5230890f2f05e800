/*
 * Lists the site's pages and the blocks on a page, and reports which items exist in a target
 * language. Pages are read through the content repository. Block branch numbers are read with one
 * SQL query against the content table. Block property descriptors are passed through the injected
 * translatability filter. GetPageBlocksAsync first gathers every referenced block id so that
 * `GetContentBranchIds` runs once per page. It then walks the properties again to build nodes, and
 * the branch map lets `TryAddBlock` decide shared versus local without a query per block.
 */
using System.Collections;
using System.Data;
using System.Reflection;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.SpecializedProperties;
using EPiServer.Web;
using OptiLanguageMaster.Core.Enums;
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Cms.ContentTree;

/// <summary>
/// EPiServer implementation of <see cref="ITranslationContentTreeService"/>.
///
/// Design choices:
///   - Root pages are the children of the root page, excluding the waste basket.
///   - Blocks are collected from language-specific content areas and from content fragments
///     embedded in XHTML properties; each block is listed once per page.
///   - A block is treated as shared when its content path places it in branch 3.
///   - Property descriptors are synthesised here but filtered for translatability by
///     <see cref="IPropertyTranslatabilityFilter"/> so the admin service stays pure.
/// </summary>
public sealed class CmsContentTreeService : ITranslationContentTreeService
{
    /// <summary>
    /// Resolved once by reflection from the type's assembly-qualified name. If the type or its
    /// Fragments property cannot be found, this stays null and `GetInlineFragmentIds` yields
    /// nothing, so inline blocks are simply not listed.
    /// </summary>
    private static readonly PropertyInfo? XhtmlFragmentsProp =
        Type.GetType("EPiServer.Core.XhtmlString, EPiServer")?.GetProperty("Fragments");
    private readonly IContentRepository _contentRepository;
    private readonly ISiteDefinitionRepository _siteDefinitionRepository;
    private readonly IPropertyTranslatabilityFilter _propertyFilter;
    private readonly IContentTypeRepository _contentTypeRepository;
    /// <summary>
    /// An empty or whitespace value turns off the branch lookup, so every block gets branch -1 and
    /// none is marked shared.
    /// </summary>
    private readonly string _sqlConnectionString;

    public CmsContentTreeService(
        IContentRepository contentRepository,
        ISiteDefinitionRepository siteDefinitionRepository,
        IPropertyTranslatabilityFilter propertyFilter,
        IContentTypeRepository contentTypeRepository,
        OptiLanguageMasterOptions options)
    {
        _contentRepository = contentRepository;
        _siteDefinitionRepository = siteDefinitionRepository;
        _propertyFilter = propertyFilter;
        _contentTypeRepository = contentTypeRepository;
        _sqlConnectionString = options.SqlConnectionString;
    }

    public Task<IReadOnlyList<TranslationTreeNode>> GetRootPagesAsync(
        string sourceLanguage, CancellationToken ct = default)
    {
        // Top-level pages are read with auto-detected language so that pages missing a
        // source-language version still appear; only the waste basket is dropped, matched by ID.
        var topLevelPages = _contentRepository
            .GetChildren<PageData>(ContentReference.RootPage, LanguageSelector.AutoDetect())
            .Where(p => p.ContentLink.ID != ContentReference.WasteBasket.ID);
        var result = new List<TranslationTreeNode>();

        foreach (var candidate in topLevelPages)
        {
            // The source-language version supplies the name and type when it exists; otherwise the
            // auto-detected candidate is used as-is.
            if (!_contentRepository.TryGet<PageData>(candidate.ContentLink, new LanguageSelector(sourceLanguage), out var page))
                page = candidate;

            // Checked with auto-detect rather than the source language, so a child that exists
            // only in another language still makes the node expandable.
            var hasChildren = _contentRepository
                .GetChildren<PageData>(candidate.ContentLink, LanguageSelector.AutoDetect())
                .Any();

            result.Add(new TranslationTreeNode
            {
                Identifier = ToIdentifier(page.ContentLink),
                ContentGuid = page.ContentGuid,
                Name = page.Name,
                ContentTypeName = GetContentTypeName(page),
                NodeType = ContentNodeType.Page,
                HasChildren = hasChildren,
            });
        }

        return Task.FromResult<IReadOnlyList<TranslationTreeNode>>(result);
    }

    public Task<IReadOnlyList<TranslationTreeNode>> GetChildPagesAsync(
        ContentIdentifier page, string sourceLanguage, CancellationToken ct = default)
    {
        var parentRef = ToContentReference(page);
        return Task.FromResult(GetChildPageNodes(parentRef, sourceLanguage));
    }

    public Task<IReadOnlyList<TranslationTreeNode>> GetPageBlocksAsync(
        ContentIdentifier page, string sourceLanguage, CancellationToken ct = default)
    {
        var parentRef = ToContentReference(page);

        // A page that cannot be loaded in the source language yields an empty list rather than an
        // error.
        if (!_contentRepository.TryGet<IContentData>(parentRef, new LanguageSelector(sourceLanguage), out var contentData))
            return Task.FromResult<IReadOnlyList<TranslationTreeNode>>(Array.Empty<TranslationTreeNode>());

        // `directRefIds` is one set shared by both gathering passes. An id already seen in a
        // content area is therefore not added again as inline, and `inlineRefs` holds only ids
        // that appear nowhere but in rich text.
        var directRefIds = new HashSet<int>();
        var directRefs = new List<int>();
        var inlineRefs = new List<int>();

        foreach (var prop in contentData.Property)
        {
            if (prop.Value is ContentArea area && prop.IsLanguageSpecific)
            {
                foreach (var item in area.Items)
                    if (directRefIds.Add(item.ContentLink.ID))
                        directRefs.Add(item.ContentLink.ID);
            }
        }

        foreach (var prop in contentData.Property)
        {
            // Matched by exact runtime type name, so only properties whose class is named
            // PropertyXhtmlString are scanned for fragments.
            if (prop.GetType().Name != nameof(PropertyXhtmlString))
                continue;

            foreach (var id in GetInlineFragmentIds(prop))
            {
                if (directRefIds.Add(id))
                    inlineRefs.Add(id);
            }
        }

        // Stops before the database lookup when the page references no blocks.
        if (directRefs.Count == 0 && inlineRefs.Count == 0)
            return Task.FromResult<IReadOnlyList<TranslationTreeNode>>(Array.Empty<TranslationTreeNode>());

        // The page's own id is appended so its branch is fetched in the same query; `Distinct`
        // below removes repeats before parameters are built.
        var allCandidateIds = directRefs.Concat(inlineRefs).Concat(new[] { parentRef.ID }).ToList();

        // An id that the query does not return is simply absent from this map; lookups fall back
        // to -1.
        IReadOnlyDictionary<int, int> branchById = GetContentBranchIds(allCandidateIds.Distinct().ToList());
        int pageBranchId = branchById.TryGetValue(parentRef.ID, out var b) ? b : -1;
        var blocks = new List<TranslationTreeNode>();

        // `seenRefs` makes each block appear once per page. Content areas are walked before rich
        // text, so a block that is both in an area and embedded inline becomes a Direct,
        // non-inline node. Swapping the two loops would change its node type.
        var seenRefs = new HashSet<int>();

        foreach (var prop in contentData.Property)
        {
            if (prop.Value is not ContentArea area)
                continue;
            if (!prop.IsLanguageSpecific)
                continue;

            foreach (var item in area.Items)
            {
                if (!seenRefs.Add(item.ContentLink.ID))
                    continue;
                TryAddBlock(item.ContentLink, parentRef, pageBranchId, branchById, false, sourceLanguage, BlockSource.Direct, blocks);
            }
        }

        // Rich-text fragments are added after content areas, and `seenRefs` skips any already
        // listed.
        foreach (var prop in contentData.Property)
        {
            if (prop.GetType().Name != nameof(PropertyXhtmlString))
                continue;

            foreach (var id in GetInlineFragmentIds(prop))
            {
                if (!seenRefs.Add(id))
                    continue;
                TryAddBlock(new ContentReference(id), parentRef, pageBranchId, branchById, isInline: true, sourceLanguage, BlockSource.Direct, blocks);
            }
        }

        return Task.FromResult<IReadOnlyList<TranslationTreeNode>>(blocks);
    }

    public Task<IReadOnlyDictionary<ContentIdentifier, bool>> GetTranslationStatusAsync(
        IReadOnlyList<ContentIdentifier> identifiers, string targetLanguage, CancellationToken ct = default)
    {
        var selector = new LanguageSelector(targetLanguage);
        // Duplicates by Id are collapsed first, keeping the first identifier for each Id. Each
        // value is true when the item can be loaded in the target language and false when it
        // cannot.
        var result = identifiers
            .DistinctBy(id => id.Id)
            .ToDictionary(
                id => id,
                id => _contentRepository.TryGet<IContent>(ToContentReference(id), selector, out _));

        return Task.FromResult<IReadOnlyDictionary<ContentIdentifier, bool>>(result);
    }

    // -----------------------------------------------------------------
    // Helpers
    // -----------------------------------------------------------------

    private string GetContentTypeName(IContentData content)
    {
        // The registered content type's name is preferred; the CLR type name is used when the
        // repository returns nothing for that type.
        var ctype = content.GetOriginalType();
        return _contentTypeRepository.Load(ctype)?.Name ?? ctype.Name;
    }

    private IReadOnlyList<TranslationTreeNode> GetChildPageNodes(ContentReference parentRef, string sourceLanguage)
    {
        // Unlike the root listing, children are requested with the source-language selector. Their
        // own `HasChildren` check uses auto-detect.
        var children = _contentRepository.GetChildren<PageData>(
            parentRef,
            new LanguageSelector(sourceLanguage));

        return children.Select(page =>
        {
            var hasChildren = _contentRepository.GetChildren<PageData>(page.ContentLink, LanguageSelector.AutoDetect()).Any();
            return new TranslationTreeNode
            {
                Identifier = ToIdentifier(page.ContentLink),
                ContentGuid = page.ContentGuid,
                Name = page.Name,
                ContentTypeName = GetContentTypeName(page),
                NodeType = ContentNodeType.Page,
                HasChildren = hasChildren,
            };
        }).ToList();
    }

    private void TryAddBlock(
        ContentReference blockRef,
        ContentReference pageRef,
        int pageBranchId,
        IReadOnlyDictionary<int, int> branchById,
        bool isInline,
        string sourceLanguage,
        BlockSource blockSource,
        List<TranslationTreeNode> results)
    {
        // A block that cannot be loaded in the source language, or that is not localizable, is
        // silently left out of the results.
        if (!_contentRepository.TryGet<IContent>(blockRef, new LanguageSelector(sourceLanguage), out var content))
            return;

        if (content is null || content is not ILocalizable)
            return;

        int blockBranchId = branchById.TryGetValue(blockRef.ID, out var b) ? b : -1;
        // Inline blocks are never shared, whatever their branch. A content-area block is shared
        // only when its branch number is exactly 3. For example, path branch 3 gives SharedBlock,
        // while branch -1 (no path, failed query) gives Block.
        bool isSharedBlock = !isInline && blockBranchId == 3;

        var nodeType = isInline
            ? ContentNodeType.InlineBlock
            : isSharedBlock
                ? ContentNodeType.SharedBlock
                : ContentNodeType.Block;

        var properties = BuildPropertyDescriptors(content);

        results.Add(new TranslationTreeNode
        {
            Identifier = ToIdentifier(blockRef),
            ContentGuid = content.ContentGuid,
            Name = content.Name,
            ContentTypeName = GetContentTypeName(content),
            NodeType = nodeType,
            IsSharedBlock = isSharedBlock,
            SharedBlockUsageCount = isSharedBlock ? -1 : 0,
            BlockSource = blockSource,
            Properties = properties,
        });
    }

    /// <summary>
    /// Builds a descriptor per property, filtered through the translatability
    /// filter. The filter handles both "is this content free-text?" and "caller wants to
    /// skip this property?" cases so the admin UI can render a clean list without
    /// post-processing.
    /// </summary>
    private IReadOnlyList<TranslationPropertyDescriptor> BuildPropertyDescriptors(IContentData content)
    {
        var result = new List<TranslationPropertyDescriptor>();

        foreach (var prop in content.Property)
        {
            var typeName = prop.GetType().Name;

            // Looks up the CLR property with the same name as the content property so that
            // `NotTranslatableAttribute` can be read, including an inherited one. Properties with
            // no matching CLR property are treated as unmarked.
            var propertyInfo = content.GetType().GetProperty(prop.Name);
            var isNotTranslatable = propertyInfo?.GetCustomAttributes(typeof(Core.Attributes.NotTranslatableAttribute), true).Any() == true;

            var contentPropertyInfo = new ContentPropertyInfo
            {
                Name = prop.Name,
                TypeName = typeName,
                IsSystemProperty = prop.IsMetaData || isNotTranslatable,
            };

            result.Add(new TranslationPropertyDescriptor
            {
                Name = prop.Name,
                DisplayName = prop.Name,
                TypeName = typeName,
                IsTranslatable = !isNotTranslatable && _propertyFilter.IsTranslatable(contentPropertyInfo),
                CurrentValuePreview = TruncateForPreview(prop.Value?.ToString()),
            });
        }

        return result;
    }

    /// <summary>
    /// Strings longer than 80 characters are cut to 80 and given an ellipsis; for example, 100
    /// characters become 80 plus "…". Null and shorter strings pass through unchanged.
    /// </summary>
    private static string? TruncateForPreview(string? value) =>
        value?.Length > 80 ? value[..80] + "…" : value;

    private IReadOnlyDictionary<int, int> GetContentBranchIds(IReadOnlyList<int> ids)
    {
        // Returns an empty map when no connection string is configured or there are no ids,
        // without opening a connection.
        if (string.IsNullOrWhiteSpace(_sqlConnectionString) || ids.Count == 0)
            return new Dictionary<int, int>();

        try
        {
            // One parameter per id, so three ids give "@id0,@id1,@id2". Values are bound below by
            // the same index rather than being concatenated into the SQL text.
            var parameters = string.Join(",", ids.Select((_, i) => $"@id{i}"));
            var query = "SELECT pkID, ContentPath FROM tblContent WHERE pkID IN (" + parameters + ")";
            using var connection = new Microsoft.Data.SqlClient.SqlConnection(_sqlConnectionString);
            connection.Open();
            using var command = new Microsoft.Data.SqlClient.SqlCommand(query, connection);
            for (var i = 0; i < ids.Count; i++)
            {
                command.Parameters.AddWithValue($"@id{i}", ids[i]);
            }

            var result = new Dictionary<int, int>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                int id = reader.GetInt32(0);
                string? path = reader.IsDBNull(1) ? null : reader.GetString(1);
                // A later row with the same pkID overwrites an earlier one. A null ContentPath
                // maps to -1.
                result[id] = ExtractBranchId(path);
            }
            return result;
        }
        catch
        {
            // Any failure while connecting or reading falls back to an empty map, so the page's
            // blocks are still listed but none are marked shared.
            return new Dictionary<int, int>();
        }
    }

    private static IEnumerable<int> GetInlineFragmentIds(PropertyData property)
    {
        var value = property.Value;
        if (value is null) yield break;
        // Fragments are read by reflection. A value of another type, or a missing property, makes
        // this null and ends the sequence.
        var fragments = XhtmlFragmentsProp?.GetValue(value) as IEnumerable;
        if (fragments is null) yield break;

        foreach (var fragment in fragments)
        {
            // Only fragments whose runtime type is named ContentFragment, with a content link
            // whose ID is positive, yield an id. Other fragment kinds are skipped.
            if (fragment is null || fragment.GetType().Name != "ContentFragment")
                continue;
            var linkProp = fragment.GetType().GetProperty("ContentLink");
            if (linkProp?.GetValue(fragment) is not ContentReference link || link.ID <= 0)
                continue;
            yield return link.ID;
        }
    }

    private static int ExtractBranchId(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return -1;
        }

        // The branch is the second non-empty dot-separated segment. For example, ".1.3.42." splits
        // into 1, 3 and 42, giving 3. A path with one segment, or a non-numeric second segment,
        // gives -1.
        var parts = path.Split('.', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || !int.TryParse(parts[1], out int branchId))
        {
            return -1;
        }

        return branchId;
    }

    /// <summary>
    /// The work id is carried through in both directions, so version-specific references round-trip
    /// between the two types.
    /// </summary>
    private static ContentReference ToContentReference(ContentIdentifier id) =>
        new ContentReference(id.Id, id.WorkId);

    private static ContentIdentifier ToIdentifier(ContentReference r) =>
        new ContentIdentifier(r.ID, r.WorkID, null);
}
