/*
 * Declares the persistence contracts for provider credentials, routing rules, translation jobs and
 * their items, translation memory, and translation projects with their items. The job processor
 * relies on the job store for status, per-item outcomes and counters, and on the memory store to
 * skip a provider call when an item's source text hashes the same as the stored entry. Projects
 * hold items by content id and language pair, separately from jobs.
 */
using OptiLanguageMaster.Core.Enums;
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Core.Interfaces;

public interface ICredentialStore
{
    Task<IReadOnlyList<ProviderCredentialRecord>> GetAllAsync(CancellationToken ct = default);
    Task<ProviderCredentialRecord?> GetAsync(string providerId, CancellationToken ct = default);
    /// <summary>
    /// validationFailed and validationError follow the cancellation token, so callers that set them
    /// pass them by name or also pass a token.
    /// </summary>
    Task SaveAsync(string providerId, bool isEnabled, IReadOnlyDictionary<string, string> values, DateTime? lastValidated,
        CancellationToken ct = default, bool validationFailed = false, string? validationError = null);
    Task DeleteAsync(string providerId, CancellationToken ct = default);
}

public interface IRoutingRuleStore
{
    Task<IReadOnlyList<TranslationRoutingRule>> GetAllAsync(CancellationToken ct = default);
    Task SaveAllAsync(IReadOnlyList<TranslationRoutingRule> rules, CancellationToken ct = default);
}

public interface ITranslationJobStore
{
    Task CreateJobAsync(TranslationJob job, IReadOnlyList<TranslationJobItem> items, CancellationToken ct = default);
    /// <summary>
    /// The id ends up in TranslationJob.HangfireJobId and links the stored job to its Hangfire
    /// background job.
    /// </summary>
    Task SetHangfireJobIdAsync(Guid jobId, string hangfireJobId, CancellationToken ct = default);
    Task<TranslationJob?> GetJobAsync(Guid jobId, CancellationToken ct = default);
    Task<IReadOnlyList<TranslationJobItem>> GetJobItemsAsync(Guid jobId, CancellationToken ct = default);
    /// <summary>
    /// The processor writes Running at the start and Completed or Failed at the end; it re-reads
    /// the status before each item and after the last, so a Cancelled status written here during a
    /// run stops it.
    /// </summary>
    Task UpdateJobStatusAsync(Guid jobId, TranslationJobStatus status, CancellationToken ct = default);
    /// <summary>
    /// The processor passes its running totals after every item, not increments.
    /// </summary>
    Task UpdateJobCountersAsync(Guid jobId, int completed, int failed, int cached, CancellationToken ct = default);
    /// <summary>
    /// The processor passes a provider id only for items it translated through a provider; cached
    /// and failed items get null, and errorDetail is set only for failures, with the exception
    /// message.
    /// </summary>
    Task UpdateItemAsync(Guid itemId, TranslationJobItemStatus status, string? actualProviderId, string? errorDetail, CancellationToken ct = default);
    Task<PagedResult<TranslationJob>> GetJobsAsync(JobFilter filter, CancellationToken ct = default);
    Task DeleteAllJobsAsync(CancellationToken ct = default);
}

/// <summary>Translations kept per content item and target language, with a hash of the source they came from.</summary>
public interface ITranslationMemoryStore
{
    Task<TranslationMemoryEntry?> GetAsync(Guid contentGuid, string targetLanguage, CancellationToken ct = default);
    /// <summary>
    /// translations maps each unit name to its translated text; sourceHash is what the processor
    /// compares against on the next run.
    /// </summary>
    Task SaveAsync(Guid contentGuid, string targetLanguage, string sourceHash, IReadOnlyDictionary<string, string> translations, CancellationToken ct = default);
    Task<IReadOnlySet<Guid>> GetCachedGuidsAsync(string targetLanguage, IReadOnlyList<Guid> contentGuids, CancellationToken ct = default);
    Task InvalidateForContentAsync(Guid contentGuid, string targetLanguage, CancellationToken ct = default);
    Task InvalidateForLanguageAsync(string targetLanguage, CancellationToken ct = default);
}

/// <summary>
/// The processor reuses Translations only when SourceHash equals the uppercase hex SHA-256 it
/// computes over the item's current source units.
/// </summary>
public sealed record TranslationMemoryEntry(string SourceHash, IReadOnlyDictionary<string, string> Translations);

public interface ITranslationProjectStore
{
    Task<IReadOnlyList<TranslationProject>> GetAllAsync(CancellationToken ct = default);
    Task<TranslationProject?> GetAsync(Guid projectId, CancellationToken ct = default);
    Task<IReadOnlyList<ProjectItem>> GetItemsAsync(Guid projectId, CancellationToken ct = default);
    Task CreateAsync(TranslationProject project, IReadOnlyList<ProjectItem> items, CancellationToken ct = default);
    Task AddItemsAsync(Guid projectId, IReadOnlyList<ProjectItem> items, CancellationToken ct = default);
    Task RemoveItemAsync(Guid itemId, CancellationToken ct = default);
    Task<int> GetProjectItemCountAsync(Guid projectId, CancellationToken ct = default);
    Task DeleteAsync(Guid projectId, CancellationToken ct = default);
    Task CompleteAsync(Guid projectId, CancellationToken ct = default);
    Task<IReadOnlyList<ProjectItem>> GetItemsByContentIdsAsync(Guid projectId, IReadOnlyList<int> contentIds, CancellationToken ct = default);
}
