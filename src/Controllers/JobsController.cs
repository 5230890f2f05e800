/*
 * Queues, reports on and cancels background translation jobs for content items. Submit checks the
 * request, then works out which translation service handles each item: a per-item override, or
 * else the routing rules applied to the services that are both enabled and configured. It then
 * stores the job with its items, hands the job id to Hangfire and records the Hangfire id on the
 * job. GetStatus reads the job and its items back from the store. Cancel deletes the Hangfire job
 * and marks the job cancelled. Each action returns 503 when no job store is available.
 */
using EPiServer;
using EPiServer.Core;
using Hangfire;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using OptiLanguageMaster.Cms.Dtos;
using OptiLanguageMaster.Core.Enums;
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;
using OptiLanguageMaster.Core.Services;
using OptiLanguageMaster.Infrastructure.Jobs;

namespace OptiLanguageMaster.Cms.Controllers;

[ApiController]
[Route("api/optilanguagemaster/jobs")]
[Authorize(Policy = "OlmAccess")]
public sealed class JobsController : ControllerBase
{
    private readonly IRoutingRuleStore _ruleStore;
    private readonly ICredentialStore _credentialStore;
    private readonly IContentRepository _contentRepository;
    /// <summary>
    /// The constructor default leaves this null when no job store is resolved, and each action
    /// checks for that before touching it.
    /// </summary>
    private readonly ITranslationJobStore? _jobStore;

    public JobsController(
        IRoutingRuleStore ruleStore,
        ICredentialStore credentialStore,
        IContentRepository contentRepository,
        ITranslationJobStore? jobStore = null)
    {
        _ruleStore = ruleStore;
        _credentialStore = credentialStore;
        _contentRepository = contentRepository;
        _jobStore = jobStore;
    }

    [HttpPost]
    public async Task<IActionResult> Submit([FromBody] SubmitJobRequest request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.SourceLanguage))
            return BadRequest(new { error = "sourceLanguage is required." });

        if (string.IsNullOrWhiteSpace(request.TargetLanguage))
            return BadRequest(new { error = "targetLanguage is required." });

        // The comparison ignores case, so "en" and "EN" count as the same language and are
        // rejected.
        if (request.SourceLanguage.Equals(request.TargetLanguage, StringComparison.OrdinalIgnoreCase))
            return BadRequest(new { error = "sourceLanguage and targetLanguage must differ." });

        if (request.Items.Count == 0)
            return BadRequest(new { error = "At least one content item must be selected." });

        if (_jobStore is null)
            return StatusCode(503, new { error = "Job persistence is not configured. Set OptiLanguageMasterOptions.SqlConnectionString." });

        // Routing rule evaluation must happen in the CMS layer where IRoutingRuleStore is available.
        var rules = await _ruleStore.GetAllAsync(ct);
        // A provider counts only when its credential is both enabled and configured; the set
        // ignores case, so the override check below matches ids regardless of casing.
        var credentials = await _credentialStore.GetAllAsync(ct);
        var enabledProviders = credentials
            .Where(c => c.IsEnabled && c.IsConfigured)
            .Select(c => c.ProviderId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Validate any admin-specified provider overrides before creating the job.
        var invalidOverrides = request.Items
            .Where(i => i.ProviderId is not null)
            .Select(i => i.ProviderId!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(providerId => !enabledProviders.Contains(providerId))
            .ToList();

        // Offending ids are de-duplicated ignoring case, so overrides "abc" and "ABC" on two items
        // produce one entry in unknownProviders.
        if (invalidOverrides.Count > 0)
            return BadRequest(new
            {
                error = "One or more provider overrides reference providers that are not enabled.",
                unknownProviders = invalidOverrides,
            });

        var jobId = Guid.NewGuid();
        // Anonymous or nameless identities are recorded as "unknown".
        var createdBy = User.Identity?.Name ?? "unknown";

        var items = request.Items.Select(i =>
        {
            // Resolve the EPiServer GUID and display name from the internal int ID.
            Guid contentGuid = Guid.Empty;
            string? itemName = null;
            // If the content can't be loaded, the item is still queued with an empty ContentGuid
            // and a null name.
            if (_contentRepository.TryGet<IContent>(new ContentReference(i.ContentId), LanguageSelector.AutoDetect(), out var content))
            {
                contentGuid = content.ContentGuid;
                itemName = content.Name;
            }

            // An explicit override always wins; otherwise the evaluator chooses for the job's
            // language pair from the enabled set.
            var providerId = i.ProviderId
                ?? RoutingRuleEvaluator.Resolve(rules, enabledProviders, request.SourceLanguage, request.TargetLanguage);

            // Items without a publish state default to "Draft".
            return new TranslationJobItem
            {
                ItemId = Guid.NewGuid(),
                JobId = jobId,
                ContentId = i.ContentId,
                ContentGuid = contentGuid,
                ItemName = itemName,
                PublishState = i.PublishState ?? "Draft",
                AssignedProviderId = providerId,
                TranslateName = i.TranslateName,
                TranslateSlug = i.TranslateSlug,
            };
        }).ToList();

        // Blank provider-specific language codes are stored as null; TotalItems is the number of
        // items built above.
        var job = new TranslationJob
        {
            JobId = jobId,
            JobName = request.JobName,
            CreatedBy = createdBy,
            CreatedAt = DateTime.UtcNow,
            SourceLanguage = request.SourceLanguage,
            TargetLanguage = request.TargetLanguage,
            ProviderSourceLanguage = string.IsNullOrWhiteSpace(request.ProviderSourceLanguage) ? null : request.ProviderSourceLanguage,
            ProviderTargetLanguage = string.IsNullOrWhiteSpace(request.ProviderTargetLanguage) ? null : request.ProviderTargetLanguage,
            Status = TranslationJobStatus.Queued,
            TotalItems = items.Count,
        };

        // The job and its items are stored before enqueueing, because the background processor is
        // given only the job id.
        await _jobStore.CreateJobAsync(job, items, ct);

        var hangfireJobId = BackgroundJob.Enqueue<TranslationJobProcessor>(
            p => p.ProcessAsync(jobId, null));

        // The Hangfire id is recorded so Cancel can delete the background job later.
        await _jobStore.SetHangfireJobIdAsync(jobId, hangfireJobId, ct);

        return Accepted(new SubmitJobResponse
        {
            JobId = jobId,
            Status = "queued",
            TotalItems = items.Count,
        });
    }

    [HttpGet("{jobId:guid}")]
    public async Task<IActionResult> GetStatus(Guid jobId, CancellationToken ct)
    {
        if (_jobStore is null)
            return StatusCode(503, new { error = "Job persistence is not configured." });

        var job = await _jobStore.GetJobAsync(jobId, ct);
        if (job is null)
            return NotFound();

        var items = await _jobStore.GetJobItemsAsync(jobId, ct);

        // Only part of each item is returned: ActualProviderId is sent, but not the assigned
        // provider.
        return Ok(new
        {
            job.JobId,
            job.JobName,
            job.Status,
            job.SourceLanguage,
            job.TargetLanguage,
            job.ProviderTargetLanguage,
            job.TotalItems,
            job.CompletedItems,
            job.FailedItems,
            job.CachedItems,
            items = items.Select(i => new
            {
                i.ItemId,
                i.ContentId,
                i.ItemName,
                i.Status,
                i.ActualProviderId,
                i.ErrorDetail,
            }),
        });
    }

    [HttpDelete("{jobId:guid}")]
    public async Task<IActionResult> Cancel(Guid jobId, CancellationToken ct)
    {
        if (_jobStore is null)
            return StatusCode(503, new { error = "Job persistence is not configured." });

        var job = await _jobStore.GetJobAsync(jobId, ct);
        if (job is null)
            return NotFound();

        // The Hangfire job is deleted only when an id was recorded at submit time.
        if (job.HangfireJobId is not null)
            BackgroundJob.Delete(job.HangfireJobId);

        // The status becomes Cancelled whatever it was before.
        await _jobStore.UpdateJobStatusAsync(jobId, TranslationJobStatus.Cancelled, ct);
        return NoContent();
    }
}
