/*
 * Serves the editor-facing audit API. Job listing and detail read from the optional job store.
 * Per-item cache checks and invalidation combine job records with the translation memory store.
 * Each job-dependent endpoint returns 503 when no job store was supplied. Language-wide cache
 * clearing uses only the memory store, so it works without job persistence.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using OptiLanguageMaster.Cms.Dtos;
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Cms.Controllers;

/// <summary>
/// REST endpoints for translation job audit and cache management.
/// All endpoints require the OlmAccess policy.
///
/// GET    /api/optilanguagemaster/audit/jobs
///   Returns a paginated, filterable list of translation jobs.
///   Query params: targetLanguage, status, editor, from, to, page, pageSize.
///
/// GET    /api/optilanguagemaster/audit/jobs/{jobId}
///   Returns job summary and all item-level detail including ContentGuid and HasCacheEntry.
///
/// POST   /api/optilanguagemaster/audit/jobs/{jobId}/items/{contentId}/invalidate-cache
///   Deletes the TM entry for the given item's ContentGuid so the next translation re-translates.
///   Requires ContentGuid to have been recorded for the item.
///
/// DELETE /api/optilanguagemaster/audit/languages/{language}/cache
///   Deletes all TM entries for the specified target language.
///
/// DELETE /api/optilanguagemaster/audit/jobs
///   Deletes all translation job records and their item-level audit data.
/// </summary>
[ApiController]
[Route("api/optilanguagemaster/audit")]
[Authorize(Policy = "OlmAccess")]
public sealed class AuditController : ControllerBase
{
    /// <summary>
    /// Nullable because it is optional. Every endpoint except InvalidateLanguageCache checks it
    /// first and returns 503 when it is null.
    /// </summary>
    private readonly ITranslationJobStore? _jobStore;
    /// <summary>
    /// Always required; it backs the cache lookups in GetJob and both invalidation endpoints.
    /// </summary>
    private readonly ITranslationMemoryStore _memoryStore;

    /// <summary>
    /// The jobStore parameter defaults to null, so the controller can still be created when no job
    /// store is supplied.
    /// </summary>
    public AuditController(
        ITranslationMemoryStore memoryStore,
        ITranslationJobStore? jobStore = null)
    {
        _memoryStore = memoryStore;
        _jobStore = jobStore;
    }

    // ----------------------------------------------------------------
    // GET /audit/jobs
    // ----------------------------------------------------------------

    [HttpGet("jobs")]
    public async Task<IActionResult> GetJobs(
        [FromQuery] string? targetLanguage,
        [FromQuery] string? status,
        [FromQuery] string? editor,
        [FromQuery] DateTime? from,
        [FromQuery] DateTime? to,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20,
        CancellationToken ct = default)
    {
        // Returns a 503 with a message rather than throwing, so the caller can tell that the
        // feature is unavailable, not failing.
        if (_jobStore is null)
            return StatusCode(503, new { message = "Job persistence is not configured." });

        // Out-of-range paging is corrected instead of rejected, so page=0 or page=-3 becomes page
        // 1.
        if (page < 1) page = 1;
        // An invalid size falls back to the default of 20 and is not capped at 100. For example,
        // pageSize=0 and pageSize=250 both become 20, while pageSize=100 is kept.
        if (pageSize is < 1 or > 100) pageSize = 20;

        var filter = new JobFilter
        {
            TargetLanguage = targetLanguage,
            Status = status,
            Editor = editor,
            From = from,
            To = to,
            Page = page,
            PageSize = pageSize
        };

        // The store applies the filter and paging. The totals and previous/next flags below are
        // copied from its result as they are, not recomputed here.
        var result = await _jobStore.GetJobsAsync(filter, ct);

        return Ok(new PagedAuditJobDto
        {
            Items = result.Items.Select(ToJobDto).ToList(),
            TotalCount = result.TotalCount,
            Page = result.Page,
            PageSize = result.PageSize,
            TotalPages = result.TotalPages,
            HasPreviousPage = result.HasPreviousPage,
            HasNextPage = result.HasNextPage
        });
    }

    // ----------------------------------------------------------------
    // GET /audit/jobs/{jobId}
    // ----------------------------------------------------------------

    [HttpGet("jobs/{jobId:guid}")]
    public async Task<IActionResult> GetJob(Guid jobId, CancellationToken ct)
    {
        if (_jobStore is null)
            return StatusCode(503, new { message = "Job persistence is not configured." });

        // Missing jobs give a 404 with no body here, unlike InvalidateItemCache, which includes a
        // message.
        var job = await _jobStore.GetJobAsync(jobId, ct);
        if (job is null)
            return NotFound();

        var items = await _jobStore.GetJobItemsAsync(jobId, ct);

        // Items with an empty ContentGuid have no recorded GUID, so they are left out of the
        // lookup. Distinct keeps a GUID that is shared by several items from being sent twice.
        var guids = items
            .Where(i => i.ContentGuid != Guid.Empty)
            .Select(i => i.ContentGuid)
            .Distinct()
            .ToList();

        // The lookup is scoped to the job's target language, so a cache entry that exists only for
        // another language counts as absent. The result is queried with Contains for each item
        // below.
        var cachedGuids = await _memoryStore.GetCachedGuidsAsync(job.TargetLanguage, guids, ct);

        // In the item mapping, HasCacheEntry is null when the item has no recorded GUID. That
        // means the state is unknown, which is kept apart from false, meaning a GUID was recorded
        // but no cache entry exists.
        return Ok(new AuditJobDetailDto
        {
            JobId = job.JobId,
            JobName = job.JobName,
            CreatedBy = job.CreatedBy,
            CreatedAt = job.CreatedAt,
            SourceLanguage = job.SourceLanguage,
            TargetLanguage = job.TargetLanguage,
            Status = job.Status.ToString(),
            TotalItems = job.TotalItems,
            CompletedItems = job.CompletedItems,
            FailedItems = job.FailedItems,
            CachedItems = job.CachedItems,
            Items = items.Select(i => new AuditJobItemDto
            {
                ItemId = i.ItemId,
                ContentId = i.ContentId,
                ContentGuid = i.ContentGuid,
                ItemName = i.ItemName,
                Status = i.Status.ToString(),
                AssignedProviderId = i.AssignedProviderId,
                ActualProviderId = i.ActualProviderId,
                ErrorDetail = i.ErrorDetail,
                HasCacheEntry = i.ContentGuid != Guid.Empty
                    ? cachedGuids.Contains(i.ContentGuid)
                    : null
            }).ToList()
        });
    }

    // ----------------------------------------------------------------
    // POST /audit/jobs/{jobId}/items/{contentId}/invalidate-cache
    // ----------------------------------------------------------------

    [HttpPost("jobs/{jobId:guid}/items/{contentId:int}/invalidate-cache")]
    public async Task<IActionResult> InvalidateItemCache(
        Guid jobId,
        int contentId,
        CancellationToken ct)
    {
        if (_jobStore is null)
            return StatusCode(503, new { message = "Job persistence is not configured." });

        // The job is loaded first because its TargetLanguage decides which cache entry is removed.
        var job = await _jobStore.GetJobAsync(jobId, ct);
        if (job is null)
            return NotFound(new { message = "Job not found." });

        var items = await _jobStore.GetJobItemsAsync(jobId, ct);
        // Items are matched by ContentId only. If several items in the job share that ContentId,
        // only the first one returned by the store is used.
        var item = items.FirstOrDefault(i => i.ContentId == contentId);
        if (item is null)
            return NotFound(new { message = "Item not found in this job." });

        // Returns 422 rather than 404, because the item exists but cannot be mapped to a cache
        // entry.
        if (item.ContentGuid == Guid.Empty)
            return UnprocessableEntity(new
            {
                message = "Cannot invalidate cache: ContentGuid was not recorded for this item. " +
                          "This may occur for jobs created before Phase 6."
            });

        // Removes only the entry for this content GUID in the job's target language. Other
        // languages' entries for the same content are kept.
        await _memoryStore.InvalidateForContentAsync(item.ContentGuid, job.TargetLanguage, ct);
        return NoContent();
    }

    // ----------------------------------------------------------------
    // DELETE /audit/languages/{language}/cache
    // ----------------------------------------------------------------

    [HttpDelete("languages/{language}/cache")]
    public async Task<IActionResult> InvalidateLanguageCache(
        string language,
        CancellationToken ct)
    {
        // The route value is passed through without validation and does not depend on the job
        // store. A language with no entries still yields 204.
        await _memoryStore.InvalidateForLanguageAsync(language, ct);
        return NoContent();
    }

    // ----------------------------------------------------------------
    // DELETE /audit/jobs
    // ----------------------------------------------------------------

    [HttpDelete("jobs")]
    public async Task<IActionResult> DeleteAllJobs(CancellationToken ct)
    {
        if (_jobStore is null)
            return StatusCode(503, new { message = "Job persistence is not configured." });

        // Removes every job record with no filter, scope or confirmation step.
        await _jobStore.DeleteAllJobsAsync(ct);
        return NoContent();
    }

    // ----------------------------------------------------------------
    // Private helpers
    // ----------------------------------------------------------------

    private static AuditJobDto ToJobDto(TranslationJob job) => new()
    {
        JobId = job.JobId,
        JobName = job.JobName,
        CreatedBy = job.CreatedBy,
        CreatedAt = job.CreatedAt,
        SourceLanguage = job.SourceLanguage,
        TargetLanguage = job.TargetLanguage,
        Status = job.Status.ToString(),
        TotalItems = job.TotalItems,
        CompletedItems = job.CompletedItems,
        FailedItems = job.FailedItems,
        CachedItems = job.CachedItems
    };
}
