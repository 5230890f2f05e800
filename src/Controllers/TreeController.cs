/*
 * Serves the translation dialog's tree browsing as read-only HTTP endpoints, all behind the
 * OlmAccess policy. Each tree endpoint follows the same path. It checks the source language, wraps
 * the route or body ids in ContentIdentifier and awaits the tree service. It then maps each
 * returned TranslationTreeNode through ToDto. Site listing reads the site definition repository,
 * and URL lookup asks the URL resolver and makes relative results absolute. The controller keeps
 * no state beyond its three injected services.
 */
using EPiServer.Core;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using OptiLanguageMaster.Cms.Dtos;
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Cms.Controllers;

/// <summary>
/// Handles content tree enumeration for the source dialog.
/// Returns pages and blocks with translation status per target language.
/// </summary>
[ApiController]
[Route("api/optilanguagemaster/tree")]
[Authorize(Policy = "OlmAccess")]
public sealed class TreeController : ControllerBase
{
    private readonly ITranslationContentTreeService _treeService;
    private readonly IUrlResolver _urlResolver;
    private readonly ISiteDefinitionRepository _siteDefinitionRepository;

    public TreeController(
        ITranslationContentTreeService treeService,
        IUrlResolver urlResolver,
        ISiteDefinitionRepository siteDefinitionRepository)
    {
        _treeService = treeService;
        _urlResolver = urlResolver;
        _siteDefinitionRepository = siteDefinitionRepository;
    }

    /// <summary>
    /// Lists all configured sites with their start page content ID.
    /// </summary>
    [HttpGet("sites")]
    public IActionResult GetSites()
    {
        // Sites whose StartPage is null or empty are dropped before projection, so every returned
        // entry carries a usable StartPageId; SiteId is the site identifier rendered as a string.
        var sites = _siteDefinitionRepository.List()
            .Where(s => !ContentReference.IsNullOrEmpty(s.StartPage))
            .Select(s => new SiteInfoDto
            {
                SiteId = s.Id.ToString(),
                Name = s.Name,
                StartPageId = s.StartPage.ID,
            })
            .ToList();

        return Ok(sites);
    }

    /// <summary>
    /// Lists root-level pages (children of SiteRoot).
    /// </summary>
    [HttpGet("pages")]
    public async Task<IActionResult> GetRootPages(
        [FromQuery] string sourceLanguage,
        CancellationToken ct)
    {
        // The same blank-language guard opens each tree endpoint: null, empty or whitespace-only
        // values get a 400 before the tree service is called.
        if (string.IsNullOrWhiteSpace(sourceLanguage))
            return BadRequest(new { error = "sourceLanguage is required." });

        var nodes = await _treeService
            .GetRootPagesAsync(sourceLanguage, ct)
            .ConfigureAwait(false);

        // The projection is lazy; nodes pass through ToDto when the response is serialised.
        return Ok(nodes.Select(ToDto));
    }

    /// <summary>
    /// Lists child pages of a given page.
    /// </summary>
    [HttpGet("pages/{contentId:int}/children")]
    public async Task<IActionResult> GetChildPages(
        int contentId,
        [FromQuery] string sourceLanguage,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(sourceLanguage))
            return BadRequest(new { error = "sourceLanguage is required." });

        // The route's integer id is wrapped in a ContentIdentifier with a second argument of 0,
        // the same construction the blocks and status endpoints use.
        var parentId = new ContentIdentifier(contentId, 0);

        var nodes = await _treeService
            .GetChildPagesAsync(parentId, sourceLanguage, ct)
            .ConfigureAwait(false);

        return Ok(nodes.Select(ToDto));
    }

    /// <summary>
    /// Lists the blocks of a page.
    /// </summary>
    [HttpGet("pages/{contentId:int}/blocks")]
    public async Task<IActionResult> GetPageBlocks(
        int contentId,
        [FromQuery] string sourceLanguage,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(sourceLanguage))
            return BadRequest(new { error = "sourceLanguage is required." });

        var pageId = new ContentIdentifier(contentId, 0);

        var nodes = await _treeService
            .GetPageBlocksAsync(pageId, sourceLanguage, ct)
            .ConfigureAwait(false);

        return Ok(nodes.Select(ToDto));
    }

    /// <summary>
    /// Returns translation status for a list of content IDs and a target language.
    /// </summary>
    [HttpPost("translation-status")]
    public async Task<IActionResult> GetTranslationStatus(
        [FromBody] TranslationStatusRequest request,
        CancellationToken ct)
    {
        // Only the target language is validated here; each entry of ContentIds becomes a
        // ContentIdentifier in request order before the service returns a flag per identifier.
        if (string.IsNullOrWhiteSpace(request.TargetLanguage))
            return BadRequest(new { error = "targetLanguage is required." });

        var ids = request.ContentIds
            .Select(id => new ContentIdentifier(id, 0))
            .ToList();

        var statuses = await _treeService
            .GetTranslationStatusAsync(ids, request.TargetLanguage, ct)
            .ConfigureAwait(false);

        // Each key/value pair from the service becomes one item carrying the identifier's Id and
        // its bool translation flag.
        var result = statuses.Select(kvp => new TranslationStatusItem
        {
            ContentId = kvp.Key.Id,
            IsTranslated = kvp.Value
        });

        return Ok(result);
    }

    /// <summary>
    /// Resolves the frontend URL for content.
    /// </summary>
    [HttpGet("content/{contentId:int}/url")]
    public IActionResult GetContentUrl(int contentId, [FromQuery] string language = "")
    {
        var contentRef = new ContentReference(contentId);
        // A blank language uses the resolver overload without a language; otherwise the URL is
        // resolved for the given language.
        var url = string.IsNullOrWhiteSpace(language)
            ? _urlResolver.GetUrl(contentRef)
            : _urlResolver.GetUrl(contentRef, language);

        // A null, empty or whitespace URL produces a 404 naming the content id.
        if (string.IsNullOrWhiteSpace(url))
            return NotFound(new { error = $"URL could not be resolved for content {contentId}." });

        // GetUrl() may return a relative path — normalise to absolute using the current request origin
        if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            var request = HttpContext.Request;
            url = $"{request.Scheme}://{request.Host}{url}";
        }

        return Ok(new { url });
    }

    /// <summary>
    /// Maps a service node to its wire shape; the NodeType and BlockSource enums are sent as their
    /// names, and each property descriptor is copied into a new PropertyDescriptorDto list.
    /// </summary>
    private static TreeNodeDto ToDto(TranslationTreeNode node) => new()
    {
        ContentId = node.Identifier.Id,
        ContentGuid = node.ContentGuid,
        Name = node.Name,
        ContentTypeName = node.ContentTypeName,
        NodeType = node.NodeType.ToString(),
        IsSharedBlock = node.IsSharedBlock,
        SharedBlockUsageCount = node.SharedBlockUsageCount,
        BlockSource = node.BlockSource.ToString(),
        IsAlreadyTranslated = node.IsAlreadyTranslated,
        HasChildren = node.HasChildren,
        Properties = node.Properties.Select(p => new PropertyDescriptorDto
        {
            Name = p.Name,
            DisplayName = p.DisplayName,
            TypeName = p.TypeName,
            IsTranslatable = p.IsTranslatable,
            CurrentValuePreview = p.CurrentValuePreview
        }).ToList()
    };
}
