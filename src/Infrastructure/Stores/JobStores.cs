/*
 * Stores translation jobs with their items, and keeps a translation memory, in PostgreSQL through
 * the shared OlmDatabase helper. A job and all of its items are inserted in one transaction. After
 * that, the status, counters, provider and error of each row are updated by separate single
 * statements. Enum statuses are written with ToString and read back with Enum.Parse. Renaming an
 * enum member therefore makes existing rows unreadable. The memory store lower-cases the target
 * language on every read, write and delete, so lookups ignore the caller's casing.
 */
using System.Text.Json;
using OptiLanguageMaster.Core.Enums;
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Infrastructure.Stores;

/// <summary>Translation jobs and their items in PostgreSQL; statuses are stored by name.</summary>
public sealed class PostgresTranslationJobStore : ITranslationJobStore
{
    /// <summary>
    /// MapJob reads these columns by ordinal, so their order here must match its indexes 0 to 13.
    /// </summary>
    private const string JobColumns =
        "job_id, job_name, created_by, created_at, source_language, target_language, provider_source_language, provider_target_language, status, total_items, completed_items, failed_items, cached_items, hangfire_job_id";

    private readonly OlmDatabase _db;

    public PostgresTranslationJobStore(OlmDatabase db) => _db = db;

    /// <summary>
    /// Each item's index in the input list is stored as position, and GetJobItemsAsync orders by
    /// it, so items come back in the order they were given.
    /// </summary>
    public Task CreateJobAsync(TranslationJob job, IReadOnlyList<TranslationJobItem> items, CancellationToken ct = default) =>
        _db.ExecuteBatchAsync(
            items.Select((item, index) => (
                "INSERT INTO olm_job_items (item_id, job_id, position, content_id, content_guid, item_name, publish_state, assigned_provider_id, actual_provider_id, translate_name, translate_slug, status, error_detail) VALUES (@item, @job, @position, @content, @guid, @name, @publish, @assigned, @actual, @tname, @tslug, @status, @error)",
                new (string, object?)[]
                {
                    ("item", item.ItemId), ("job", job.JobId), ("position", index), ("content", item.ContentId), ("guid", item.ContentGuid),
                    ("name", item.ItemName), ("publish", item.PublishState), ("assigned", item.AssignedProviderId),
                    ("actual", item.ActualProviderId), ("tname", item.TranslateName), ("tslug", item.TranslateSlug),
                    ("status", item.Status.ToString()), ("error", item.ErrorDetail),
                }))
                .Prepend((
                    $"INSERT INTO olm_jobs ({JobColumns}) VALUES (@id, @name, @by, @at, @source, @target, @psource, @ptarget, @status, @total, @completed, @failed, @cached, @hangfire)",
                    new (string, object?)[]
                    {
                        ("id", job.JobId), ("name", job.JobName), ("by", job.CreatedBy), ("at", OlmDatabase.Utc(job.CreatedAt)),
                        ("source", job.SourceLanguage), ("target", job.TargetLanguage), ("psource", job.ProviderSourceLanguage),
                        ("ptarget", job.ProviderTargetLanguage), ("status", job.Status.ToString()), ("total", job.TotalItems),
                        ("completed", job.CompletedItems), ("failed", job.FailedItems), ("cached", job.CachedItems), ("hangfire", job.HangfireJobId),
                    })),
            ct);

    public Task SetHangfireJobIdAsync(Guid jobId, string hangfireJobId, CancellationToken ct = default) =>
        _db.ExecuteAsync("UPDATE olm_jobs SET hangfire_job_id = @hangfire WHERE job_id = @id", ct, ("id", jobId), ("hangfire", hangfireJobId));

    public async Task<TranslationJob?> GetJobAsync(Guid jobId, CancellationToken ct = default) =>
        (await _db.QueryAsync($"SELECT {JobColumns} FROM olm_jobs WHERE job_id = @id", MapJob, ct, ("id", jobId))).FirstOrDefault();

    public async Task<IReadOnlyList<TranslationJobItem>> GetJobItemsAsync(Guid jobId, CancellationToken ct = default) =>
        await _db.QueryAsync(
            "SELECT item_id, job_id, content_id, content_guid, item_name, publish_state, assigned_provider_id, actual_provider_id, translate_name, translate_slug, status, error_detail FROM olm_job_items WHERE job_id = @id ORDER BY position",
            r => new TranslationJobItem
            {
                ItemId = r.GetGuid(0),
                JobId = r.GetGuid(1),
                ContentId = r.GetInt32(2),
                ContentGuid = r.GetGuid(3),
                ItemName = OlmDatabase.Nullable<string>(r, 4),
                PublishState = OlmDatabase.Nullable<string>(r, 5),
                AssignedProviderId = OlmDatabase.Nullable<string>(r, 6),
                ActualProviderId = OlmDatabase.Nullable<string>(r, 7),
                TranslateName = r.GetBoolean(8),
                TranslateSlug = r.GetBoolean(9),
                Status = Enum.Parse<TranslationJobItemStatus>(r.GetString(10)),
                ErrorDetail = OlmDatabase.Nullable<string>(r, 11),
            }, ct, ("id", jobId));

    public Task UpdateJobStatusAsync(Guid jobId, TranslationJobStatus status, CancellationToken ct = default) =>
        _db.ExecuteAsync("UPDATE olm_jobs SET status = @status WHERE job_id = @id", ct, ("id", jobId), ("status", status.ToString()));

    /// <summary>
    /// The counters are overwritten with absolute values, not incremented, so callers pass the full
    /// running totals.
    /// </summary>
    public Task UpdateJobCountersAsync(Guid jobId, int completed, int failed, int cached, CancellationToken ct = default) =>
        _db.ExecuteAsync("UPDATE olm_jobs SET completed_items = @completed, failed_items = @failed, cached_items = @cached WHERE job_id = @id",
            ct, ("id", jobId), ("completed", completed), ("failed", failed), ("cached", cached));

    /// <summary>
    /// actual provider and error are overwritten too, so passing null clears any earlier value.
    /// </summary>
    public Task UpdateItemAsync(Guid itemId, TranslationJobItemStatus status, string? actualProviderId, string? errorDetail, CancellationToken ct = default) =>
        _db.ExecuteAsync("UPDATE olm_job_items SET status = @status, actual_provider_id = @actual, error_detail = @error WHERE item_id = @id",
            ct, ("id", itemId), ("status", status.ToString()), ("actual", actualProviderId), ("error", errorDetail));

    public async Task<PagedResult<TranslationJob>> GetJobsAsync(JobFilter filter, CancellationToken ct = default)
    {
        var conditions = new List<string>();
        var parameters = new List<(string, object?)>();
        // Adds a condition only when its filter has a value; null, or an empty string, leaves that
        // filter out of the query.
        void Where(string condition, string name, object? value)
        {
            if (value is null or "") return;
            conditions.Add(condition);
            parameters.Add((name, value));
        }
        // Text filters compare through lower() on both sides, so "DE" matches a stored "de".
        Where("lower(target_language) = lower(@target)", "target", filter.TargetLanguage);
        Where("lower(status) = lower(@status)", "status", filter.Status);
        Where("lower(created_by) = lower(@editor)", "editor", filter.Editor);
        // From and To are boxed nullable times, so an unset bound is null and is skipped by Where.
        Where("created_at >= @from", "from", OlmDatabase.Utc(filter.From));
        Where("created_at <= @to", "to", OlmDatabase.Utc(filter.To));
        var where = conditions.Count == 0 ? "" : " WHERE " + string.Join(" AND ", conditions);

        // The count runs before limit and offset are added to the shared parameter list, so it
        // counts every matching job rather than one page.
        var total = (await _db.QueryAsync("SELECT count(*) FROM olm_jobs" + where, r => r.GetInt64(0), ct, parameters.ToArray()))[0];
        parameters.Add(("limit", filter.PageSize));
        // Pages are 1-based: page 3 with a page size of 20 gives offset 40.
        parameters.Add(("offset", (filter.Page - 1) * filter.PageSize));
        var jobs = await _db.QueryAsync($"SELECT {JobColumns} FROM olm_jobs{where} ORDER BY created_at DESC LIMIT @limit OFFSET @offset",
            MapJob, ct, parameters.ToArray());
        // count(*) comes back as a 64-bit value and is narrowed to int for the result.
        return new PagedResult<TranslationJob> { Items = jobs, TotalCount = (int)total, Page = filter.Page, PageSize = filter.PageSize };
    }

    /// <summary>
    /// Only olm_jobs is targeted here, and no job filter is applied.
    /// </summary>
    public Task DeleteAllJobsAsync(CancellationToken ct = default) => _db.ExecuteAsync("DELETE FROM olm_jobs", ct);

    private static TranslationJob MapJob(Npgsql.NpgsqlDataReader r) => new()
    {
        JobId = r.GetGuid(0),
        JobName = OlmDatabase.Nullable<string>(r, 1),
        CreatedBy = r.GetString(2),
        CreatedAt = r.GetDateTime(3),
        SourceLanguage = r.GetString(4),
        TargetLanguage = r.GetString(5),
        ProviderSourceLanguage = OlmDatabase.Nullable<string>(r, 6),
        ProviderTargetLanguage = OlmDatabase.Nullable<string>(r, 7),
        Status = Enum.Parse<TranslationJobStatus>(r.GetString(8)),
        TotalItems = r.GetInt32(9),
        CompletedItems = r.GetInt32(10),
        FailedItems = r.GetInt32(11),
        CachedItems = r.GetInt32(12),
        HangfireJobId = OlmDatabase.Nullable<string>(r, 13),
    };
}

/// <summary>Translation memory in PostgreSQL: one entry per content item and target language, keyed in lower case.</summary>
public sealed class PostgresTranslationMemoryStore : ITranslationMemoryStore
{
    private readonly OlmDatabase _db;

    public PostgresTranslationMemoryStore(OlmDatabase db) => _db = db;

    /// <summary>
    /// A row holding JSON null deserializes to null and is replaced by an empty dictionary.
    /// </summary>
    public async Task<TranslationMemoryEntry?> GetAsync(Guid contentGuid, string targetLanguage, CancellationToken ct = default) =>
        (await _db.QueryAsync(
            "SELECT source_hash, translations_json::text FROM olm_translation_memory WHERE content_guid = @guid AND target_language = @lang",
            r => new TranslationMemoryEntry(r.GetString(0), JsonSerializer.Deserialize<Dictionary<string, string>>(r.GetString(1)) ?? new()),
            ct, ("guid", contentGuid), ("lang", targetLanguage.ToLowerInvariant()))).FirstOrDefault();

    /// <summary>
    /// Upserts on content and language, so saving again replaces the hash and translations of the
    /// existing entry instead of adding a second one.
    /// </summary>
    public Task SaveAsync(Guid contentGuid, string targetLanguage, string sourceHash, IReadOnlyDictionary<string, string> translations, CancellationToken ct = default) =>
        _db.ExecuteAsync(
            """
            INSERT INTO olm_translation_memory (content_guid, target_language, source_hash, translations_json, updated_at)
            VALUES (@guid, @lang, @hash, @json::jsonb, now())
            ON CONFLICT (content_guid, target_language) DO UPDATE SET source_hash = EXCLUDED.source_hash,
                translations_json = EXCLUDED.translations_json, updated_at = EXCLUDED.updated_at
            """,
            ct, ("guid", contentGuid), ("lang", targetLanguage.ToLowerInvariant()), ("hash", sourceHash), ("json", JsonSerializer.Serialize(translations)));

    public async Task<IReadOnlySet<Guid>> GetCachedGuidsAsync(string targetLanguage, IReadOnlyList<Guid> contentGuids, CancellationToken ct = default) =>
        contentGuids.Count == 0
            ? new HashSet<Guid>()
            : (await _db.QueryAsync("SELECT content_guid FROM olm_translation_memory WHERE target_language = @lang AND content_guid = ANY(@guids)",
                r => r.GetGuid(0), ct, ("lang", targetLanguage.ToLowerInvariant()), ("guids", contentGuids.ToArray()))).ToHashSet();

    public Task InvalidateForContentAsync(Guid contentGuid, string targetLanguage, CancellationToken ct = default) =>
        _db.ExecuteAsync("DELETE FROM olm_translation_memory WHERE content_guid = @guid AND target_language = @lang",
            ct, ("guid", contentGuid), ("lang", targetLanguage.ToLowerInvariant()));

    public Task InvalidateForLanguageAsync(string targetLanguage, CancellationToken ct = default) =>
        _db.ExecuteAsync("DELETE FROM olm_translation_memory WHERE target_language = @lang", ct, ("lang", targetLanguage.ToLowerInvariant()));
}
