/*
 * Serves the translation project HTTP endpoints. Every action first checks that the optional
 * project store was injected (for Run, also the job store) and answers 503 when it was not. Most
 * actions then load the project, and a Completed project cannot be modified, deleted or run again.
 * The detail view combines stored items with live content repository lookups, a direct SQL query
 * that labels blocks shared or local, and provider resolution from routing rules and enabled
 * credentials. Running a project groups its items into one job per language pair, enqueues a
 * Hangfire processor per job, and only then marks the project complete.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAccess;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using OptiLanguageMaster.Cms.Dtos;
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;
using OptiLanguageMaster.Core.Services;
using OptiLanguageMaster.Infrastructure.Jobs;
using OptiLanguageMaster.Infrastructure.Options;

namespace OptiLanguageMaster.Cms.Controllers;

[ApiController]
[Route("api/optilanguagemaster/projects")]
[Authorize(Policy = "OlmAccess")]
public sealed class ProjectsController : ControllerBase
{
    /// <summary>
    /// The project and job stores are optional constructor arguments. When a store is null, every
    /// action that needs it returns 503 through ServiceUnavailable instead of using it.
    /// </summary>
    private readonly ITranslationProjectStore? _projectStore;
    private readonly ITranslationJobStore? _jobStore;
    private readonly IRoutingRuleStore _ruleStore;
    private readonly ICredentialStore _credentialStore;
    private readonly IContentRepository _contentRepository;
    /// <summary>
    /// Copied from options at construction. When it is null or blank, GetContentBranchIds skips its
    /// query and returns an empty map, so every non-page item is then labelled local block.
    /// </summary>
    private readonly string? _sqlConnectionString;

    public ProjectsController(
        IRoutingRuleStore ruleStore,
        ICredentialStore credentialStore,
        IContentRepository contentRepository,
        OptiLanguageMasterOptions options,
        ITranslationProjectStore? projectStore = null,
        ITranslationJobStore? jobStore = null)
    {
        _ruleStore = ruleStore;
        _credentialStore = credentialStore;
        _contentRepository = contentRepository;
        _sqlConnectionString = options.SqlConnectionString;
        _projectStore = projectStore;
        _jobStore = jobStore;
    }

    [HttpGet]
    public async Task<IActionResult> GetAll(CancellationToken ct)
    {
        // Summaries take item count and language pairs from each stored project as returned by the
        // store; no items are loaded here.
        if (_projectStore is null) return ServiceUnavailable();

        var projects = await _projectStore.GetAllAsync(ct);
        return Ok(projects.Select(ToSummaryDto).ToList());
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> GetDetail(Guid id, CancellationToken ct)
    {
        if (_projectStore is null) return ServiceUnavailable();

        var project = await _projectStore.GetAsync(id, ct);
        // The existence check runs before any items are loaded, so an unknown id costs one lookup.
        if (project is null) return NotFound();

        var items = await _projectStore.GetItemsAsync(id, ct);

        // Enrich with live content info
        var enrichment = new Dictionary<int, (string? ContentType, List<string>? AncestorPath)>();
        // Content IDs that load but are not pages are collected here for a second pass that
        // refines "block". Content that TryGet cannot load gets no enrichment entry, so its item
        // later shows a null type and an empty ancestor path.
        var contentIdsToCheck = new List<int>();
        // Distinct makes a content item listed for several target languages load only once.
        foreach (var contentId in items.Select(i => i.ContentId).Distinct())
        {
            var contentRef = new ContentReference(contentId);
            if (_contentRepository.TryGet<IContent>(contentRef, LanguageSelector.AutoDetect(), out var content))
            {
                // Only page ancestors are kept, with the root page dropped and the order reversed.
                // For example, a sequence Child, Section, Root becomes Section, Child.
                var ancestorPath = _contentRepository.GetAncestors(contentRef)
                    .OfType<PageData>()
                    .Where(a => a.ContentLink != ContentReference.RootPage)
                    .Select(a => a.Name)
                    .Reverse()
                    .ToList();

                if (content is PageData)
                    enrichment[contentId] = ("page", ancestorPath);
                else
                {
                    contentIdsToCheck.Add(contentId);
                    enrichment[contentId] = ("block", ancestorPath);
                }
            }
        }

        // Determine local vs shared block via tblContent.ContentPath.
        if (contentIdsToCheck.Count > 0)
        {
            // All block IDs go to the database in a single query rather than one query per block.
            var branchMap = GetContentBranchIds(contentIdsToCheck);
            foreach (var contentId in contentIdsToCheck)
            {
                // A block whose second ContentPath segment is 3 is labelled shared block. Any
                // other value, including the -1 default for an id absent from the map, gives local
                // block.
                if (enrichment.TryGetValue(contentId, out var e))
                    enrichment[contentId] = (
                        branchMap.GetValueOrDefault(contentId, -1) == 3 ? "shared block" : "local block",
                        e.AncestorPath);
            }
        }

        // Translation status — only computed for completed projects; each (contentId, targetLanguage)
        // pair is checked once so duplicate items in the same project don't trigger redundant loads.
        var translationStatus = new Dictionary<(int ContentId, string TargetLanguage), bool>();
        // Status is only computed for Completed projects. For any other status the map stays empty
        // and every item's IsTranslated is null.
        if (project.Status == "Completed")
        {
            foreach (var item in items)
            {
                var key = (item.ContentId, item.TargetLanguage);
                if (!translationStatus.ContainsKey(key))
                {
                    // The result is true only when the content loads for the target language and
                    // the returned version's language name matches the target, ignoring case. A
                    // version in a different language therefore counts as not translated.
                    translationStatus[key] =
                        _contentRepository.TryGet<IContent>(
                            new ContentReference(item.ContentId),
                            new LanguageSelector(item.TargetLanguage),
                            out var translatedContent)
                        && translatedContent is ILocalizable localizable
                        && localizable.Language.Name.Equals(item.TargetLanguage, StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        // Resolve current routing rules once for the whole project
        var rules = await _ruleStore.GetAllAsync(ct);
        // A provider counts only if it is both enabled and configured. The set ignores case, so
        // provider IDs differing only in case match.
        var enabled = (await _credentialStore.GetAllAsync(ct))
            .Where(c => c.IsEnabled && c.IsConfigured)
            .Select(c => c.ProviderId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The cache is keyed by source and target only, so each pair is resolved once however many
        // items share it. ProviderTargetLanguage plays no part in the resolution.
        var resolvedProviders = new Dictionary<(string Src, string Tgt), string>();
        foreach (var item in items)
        {
            var pair = (item.SourceLanguage, item.TargetLanguage);
            if (!resolvedProviders.ContainsKey(pair))
                resolvedProviders[pair] = RoutingRuleEvaluator.Resolve(rules, enabled, item.SourceLanguage, item.TargetLanguage);
        }

        return Ok(ToDetailDto(project, items, enrichment, translationStatus, resolvedProviders));
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateProjectRequest request, CancellationToken ct)
    {
        if (_projectStore is null) return ServiceUnavailable();
        // The name is validated before the items, so a request with neither gets the name error.
        if (string.IsNullOrWhiteSpace(request.Name)) return BadRequest(new { error = "Project name is required." });
        if (request.Items.Count == 0) return BadRequest(new { error = "At least one item is required to create a project." });

        var projectId = Guid.NewGuid();
        // New projects start as InProgress. CreatedBy stays null when the identity has no name,
        // whereas Run falls back to "unknown".
        var project = new TranslationProject
        {
            Id = projectId,
            Name = request.Name.Trim(),
            Status = "InProgress",
            CreatedBy = User.Identity?.Name,
            CreatedAt = DateTime.UtcNow
        };

        var items = BuildProjectItems(projectId, request.Items);
        await _projectStore.CreateAsync(project, items, ct);

        // The project is re-read so the summary reflects what the store saved, such as its item
        // count and language pairs. The null-forgiving operator assumes the just-created project
        // is found.
        var created = await _projectStore.GetAsync(projectId, ct);
        return Created($"/api/optilanguagemaster/projects/{projectId}", ToSummaryDto(created!));
    }

    [HttpPost("{id:guid}/items")]
    public async Task<IActionResult> AddItems(Guid id, [FromBody] AddProjectItemsRequest request, CancellationToken ct)
    {
        if (_projectStore is null) return ServiceUnavailable();
        var project = await _projectStore.GetAsync(id, ct);
        if (project is null) return NotFound();
        // The Completed check comes before item validation, so an empty request against a
        // completed project gets 409 rather than 400.
        if (project.Status == "Completed") return Conflict(new { error = "Completed projects cannot be modified." });
        if (request.Items.Count == 0) return BadRequest(new { error = "At least one item is required." });

        var items = BuildProjectItems(id, request.Items);
        await _projectStore.AddItemsAsync(id, items, ct);

        return Ok(new { added = items.Count });
    }

    [HttpDelete("{id:guid}/items/{itemId:guid}")]
    public async Task<IActionResult> RemoveItem(Guid id, Guid itemId, CancellationToken ct)
    {
        if (_projectStore is null) return ServiceUnavailable();
        var project = await _projectStore.GetAsync(id, ct);
        if (project is null) return NotFound();
        if (project.Status == "Completed") return Conflict(new { error = "Completed projects cannot be modified." });
        if (!(await _projectStore.GetItemsAsync(id, ct)).Any(i => i.Id == itemId)) return NotFound();

        await _projectStore.RemoveItemAsync(itemId, ct);

        // Removing the last item also deletes the project. The projectDeleted flag tells the
        // caller which case happened.
        var remaining = await _projectStore.GetProjectItemCountAsync(id, ct);
        if (remaining == 0)
        {
            await _projectStore.DeleteAsync(id, ct);
            return Ok(new { projectDeleted = true });
        }

        return Ok(new { projectDeleted = false });
    }

    [HttpPost("{id:guid}/run")]
    public async Task<IActionResult> Run(Guid id, CancellationToken ct)
    {
        // Run needs both stores, since it reads project items and writes jobs.
        if (_projectStore is null || _jobStore is null) return ServiceUnavailable();

        var project = await _projectStore.GetAsync(id, ct);
        if (project is null) return NotFound();
        // This check is what stops a project being run twice, because CompleteAsync at the end
        // changes its status.
        if (project.Status == "Completed") return Conflict(new { error = "Project has already been run." });

        var projectItems = await _projectStore.GetItemsAsync(id, ct);
        if (projectItems.Count == 0) return BadRequest(new { error = "Project has no items to translate." });

        var rules = await _ruleStore.GetAllAsync(ct);
        var credentials = await _credentialStore.GetAllAsync(ct);
        // This is the same enabled-and-configured filter used by GetDetail, so the detail view and
        // the run resolve providers alike.
        var enabledProviders = credentials.Where(c => c.IsEnabled && c.IsConfigured).Select(c => c.ProviderId).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Group by language pair (including any provider language override) — one job per unique pair
        var groupedByPair = projectItems.GroupBy(i => (i.SourceLanguage, i.TargetLanguage, i.ProviderTargetLanguage)).ToList();

        var jobIds = new List<string>();
        // Every job in this run shares one creator name and falls back to "unknown" for an unnamed
        // identity.
        var createdBy = User.Identity?.Name ?? "unknown";

        // Items sharing source and target but with different provider target languages form
        // separate jobs. For example, three en→de items without an override plus one en→de item
        // with override de-CH yield two jobs.
        foreach (var group in groupedByPair)
        {
            var (sourceLang, targetLang, providerTargetLang) = group.Key;
            var jobId = Guid.NewGuid();

            var jobItems = group.Select(pi =>
            {
                var contentRef = new ContentReference(pi.ContentId);
                // BuildProjectItems stores Guid.Empty, so the live ContentGuid replaces it
                // whenever the content loads with a non-empty guid. The stored name is kept, and
                // the live name is used only when the stored name is null.
                var contentGuid = pi.ContentGuid;
                var itemName = pi.ContentName;

                if (_contentRepository.TryGet<IContent>(contentRef, LanguageSelector.AutoDetect(), out var content))
                {
                    if (content.ContentGuid != Guid.Empty)
                        contentGuid = content.ContentGuid;
                    itemName ??= content.Name;
                }

                // An item's own ProviderId wins. Otherwise routing resolves a provider from the
                // group's source and target, once per item, since there is no cache here.
                var providerId = pi.ProviderId
                    ?? RoutingRuleEvaluator.Resolve(rules, enabledProviders, sourceLang, targetLang);

                return new TranslationJobItem
                {
                    ItemId = Guid.NewGuid(),
                    JobId = jobId,
                    ContentId = pi.ContentId,
                    ContentGuid = contentGuid,
                    ItemName = itemName,
                    PublishState = pi.PublishState,
                    AssignedProviderId = providerId,
                    TranslateName = pi.TranslateName,
                    TranslateSlug = pi.TranslateSlug
                };
            }).ToList();

            // Example: project "Spring" with en, de and override de-CH is named "Spring
            // (en→[de-CH]→de)". Without an override it is named "Spring (en→de)".
            var jobName = providerTargetLang is not null
                ? $"{project.Name} ({sourceLang}→[{providerTargetLang}]→{targetLang})"
                : $"{project.Name} ({sourceLang}→{targetLang})";

            var job = new TranslationJob
            {
                JobId = jobId,
                JobName = jobName,
                CreatedBy = createdBy,
                CreatedAt = DateTime.UtcNow,
                SourceLanguage = sourceLang,
                TargetLanguage = targetLang,
                ProviderTargetLanguage = providerTargetLang,
                Status = Core.Enums.TranslationJobStatus.Pending,
                TotalItems = jobItems.Count
            };

            // The job and its items are stored before the Hangfire job is enqueued. The Hangfire
            // id returned by Enqueue is recorded against the job afterwards.
            await _jobStore.CreateJobAsync(job, jobItems, ct);

            var hangfireJobId = BackgroundJob.Enqueue<TranslationJobProcessor>(p => p.ProcessAsync(jobId, null));
            await _jobStore.SetHangfireJobIdAsync(jobId, hangfireJobId, ct);
            jobIds.Add(jobId.ToString());
        }

        // Lock the project only after all jobs have been successfully queued.
        await _projectStore.CompleteAsync(id, ct);

        // TotalItems counts every project item, which equals the sum of item counts across all
        // created jobs.
        return Ok(new RunProjectResponse { JobIds = jobIds, TotalItems = projectItems.Count });
    }

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
    {
        if (_projectStore is null) return ServiceUnavailable();
        var project = await _projectStore.GetAsync(id, ct);
        if (project is null) return NotFound();
        // Deletion is refused for Completed projects, the same rule that blocks item changes.
        if (project.Status == "Completed") return Conflict(new { error = "Completed projects cannot be deleted." });

        await _projectStore.DeleteAsync(id, ct);
        return NoContent();
    }

    [HttpPost("{id:guid}/membership")]
    public async Task<IActionResult> GetMembership(Guid id, [FromBody] ProjectMembershipRequest request, CancellationToken ct)
    {
        if (_projectStore is null) return ServiceUnavailable();
        var project = await _projectStore.GetAsync(id, ct);
        if (project is null) return NotFound();

        // Only items whose content IDs appear in the request are returned. Requested IDs without
        // items are absent from the result, and each item contributes one language pair with its
        // item id.
        var items = await _projectStore.GetItemsByContentIdsAsync(id, request.ContentIds, ct);
        var result = items.GroupBy(i => i.ContentId).Select(g => new ProjectMembershipItem
        {
            ContentId = g.Key,
            LanguagePairs = g.Select(i => new LanguagePairDto
            {
                Source = i.SourceLanguage,
                Target = i.TargetLanguage,
                ItemId = i.Id.ToString()
            }).ToList()
        }).ToList();

        return Ok(result);
    }

    // --- Helpers ---

    private IActionResult ServiceUnavailable() =>
        StatusCode(503, new { error = "Project persistence is not configured. Set OptiLanguageMasterOptions.SqlConnectionString." });

    /// <summary>
    /// Every item gets a fresh id and AddedAt, and its ContentGuid starts as Guid.Empty until Run
    /// fills in the live value. A blank ProviderTargetLanguage becomes null and other values are
    /// trimmed, so Run's grouping and job naming treat whitespace as no override.
    /// </summary>
    private static List<ProjectItem> BuildProjectItems(Guid projectId, IReadOnlyList<ProjectItemRequest> requests) =>
        requests.Select(r => new ProjectItem
        {
            Id = Guid.NewGuid(),
            ProjectId = projectId,
            ContentId = r.ContentId,
            ContentGuid = Guid.Empty,
            ContentName = r.ContentName,
            SourceLanguage = r.SourceLanguage,
            TargetLanguage = r.TargetLanguage,
            PublishState = r.PublishState,
            TranslateName = r.TranslateName,
            TranslateSlug = r.TranslateSlug,
            ProviderId = r.ProviderId,
            ProviderTargetLanguage = string.IsNullOrWhiteSpace(r.ProviderTargetLanguage) ? null : r.ProviderTargetLanguage.Trim(),
            AddedAt = DateTime.UtcNow
        }).ToList();

    /// <summary>
    /// Count and language pairs come from the stored project, unlike ToDetailDto, which derives
    /// them from the loaded items.
    /// </summary>
    private static ProjectSummaryDto ToSummaryDto(TranslationProject p) => new()
    {
        Id = p.Id.ToString(),
        Name = p.Name,
        Status = p.Status,
        CreatedBy = p.CreatedBy,
        CreatedAt = p.CreatedAt,
        CompletedAt = p.CompletedAt,
        ItemCount = p.ItemCount,
        LanguagePairs = p.LanguagePairs.Select(lp => new LanguagePairDto { Source = lp.Source, Target = lp.Target }).ToList()
    };

    /// <summary>
    /// ItemCount and LanguagePairs are computed from the loaded items. Pairs are de-duplicated on a
    /// "source&gt;target" string, so en→de listed for five items appears once.
    /// </summary>
    private static ProjectDetailDto ToDetailDto(
        TranslationProject p,
        IReadOnlyList<ProjectItem> items,
        Dictionary<int, (string? ContentType, List<string>? AncestorPath)> enrichment,
        Dictionary<(int ContentId, string TargetLanguage), bool> translationStatus,
        Dictionary<(string Src, string Tgt), string> resolvedProviders) => new()
    {
        Id = p.Id.ToString(),
        Name = p.Name,
        Status = p.Status,
        CreatedBy = p.CreatedBy,
        CreatedAt = p.CreatedAt,
        CompletedAt = p.CompletedAt,
        ItemCount = items.Count,
        LanguagePairs = items.Select(i => new LanguagePairDto { Source = i.SourceLanguage, Target = i.TargetLanguage })
                            .DistinctBy(x => $"{x.Source}>{x.Target}").ToList(),
        Items = items.Select(i =>
        {
            // Content with no enrichment entry yields (null, null) here. The type is then null and
            // the ancestor path becomes an empty list.
            var (contentType, ancestorPath) = enrichment.GetValueOrDefault(i.ContentId);
            // The value is null when status was not computed (any non-Completed project) and true
            // or false otherwise.
            bool? isTranslated = translationStatus.TryGetValue((i.ContentId, i.TargetLanguage), out var ok) ? ok : null;
            // ResolvedProviderId prefers the item's own ProviderId and otherwise uses the cached
            // routing result for its source and target pair.
            return new ProjectItemDto
            {
                Id = i.Id.ToString(),
                ContentId = i.ContentId,
                ContentGuid = i.ContentGuid.ToString(),
                ContentName = i.ContentName,
                SourceLanguage = i.SourceLanguage,
                TargetLanguage = i.TargetLanguage,
                PublishState = i.PublishState,
                TranslateName = i.TranslateName,
                TranslateSlug = i.TranslateSlug,
                ProviderId = i.ProviderId,
                ResolvedProviderId = i.ProviderId ?? resolvedProviders.GetValueOrDefault((i.SourceLanguage, i.TargetLanguage)),
                AddedAt = i.AddedAt,
                ContentTypeName = contentType,
                AncestorPath = ancestorPath ?? new List<string>(),
                IsTranslated = isTranslated,
                ProviderTargetLanguage = i.ProviderTargetLanguage
            };
        }).ToList()
    };

    // Queries tblContent.ContentPath for the given content IDs and returns a map of
    // contentId → the second ContentPath segment.
    private IReadOnlyDictionary<int, int> GetContentBranchIds(IReadOnlyList<int> ids)
    {
        // With no connection string or no ids the method returns an empty map without opening a
        // connection.
        if (string.IsNullOrWhiteSpace(_sqlConnectionString) || ids.Count == 0)
            return new Dictionary<int, int>();

        // Any exception, such as a connection or query failure, is swallowed and yields an empty
        // map, so all blocks fall back to local block.
        try
        {
            // Each id gets its own parameter. For example, three ids produce "@id0,@id1,@id2",
            // bound below by AddWithValue, so id values never enter the SQL text.
            var placeholders = string.Join(",", ids.Select((_, i) => $"@id{i}"));
            var sql = $"SELECT pkID, ContentPath FROM tblContent WHERE pkID IN ({placeholders})";

            // The connection, command and reader are using declarations and are disposed when the
            // method returns.
            using var conn = new Microsoft.Data.SqlClient.SqlConnection(_sqlConnectionString);
            conn.Open();

            using var cmd = new Microsoft.Data.SqlClient.SqlCommand(sql, conn);
            for (var i = 0; i < ids.Count; i++)
                cmd.Parameters.AddWithValue($"@id{i}", ids[i]);

            var result = new Dictionary<int, int>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var id = reader.GetInt32(0);
                var path = reader.IsDBNull(1) ? null : reader.GetString(1);
                var segs = path?.Split('.', StringSplitOptions.RemoveEmptyEntries);
                // The path is split on dots with empty segments dropped, and the second segment is
                // parsed. For example, ".1.3.57." gives segments 1, 3, 57 and maps to 3. A null
                // path, a single segment or a non-numeric second segment maps to -1.
                result[id] = segs is { Length: >= 2 } && int.TryParse(segs[1], out var branchId) ? branchId : -1;
            }
            return result;
        }
        catch { return new Dictionary<int, int>(); }
    }
}
