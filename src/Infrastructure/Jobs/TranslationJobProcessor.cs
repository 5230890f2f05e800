/*
 * Runs one translation job in the Hangfire background. ProcessAsync marks the job Running, walks
 * its items once, hands each to TranslateItemAsync and writes the item's outcome and the running
 * counters after every item. TranslateItemAsync reads the source units, hashes them and either
 * reuses a matching translation-memory entry or calls the item's provider, then WriteTargetVersion
 * saves the target-language version, descending into blocks and lists through SetValue. The job
 * status is re-read before each item and at the end so that a Cancelled status set elsewhere halts
 * the run and is not overwritten.
 */
using System.Collections;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAccess;
using Hangfire.Server;
using OptiLanguageMaster.Core.Enums;
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Infrastructure.Jobs;

/// <summary>
/// Runs one translation job in the background: for each item it reads the source-language text,
/// takes the translation memory entry when the source is unchanged, else asks the item's provider,
/// then writes the target-language version of the content and records the outcome. A job that is
/// cancelled stops before its next item.
/// </summary>
public sealed class TranslationJobProcessor
{
    private readonly ITranslationJobStore _jobStore;
    private readonly ITranslationMemoryStore _memoryStore;
    private readonly IContentPropertyReader _propertyReader;
    private readonly IProviderCatalog _providerCatalog;
    private readonly ICredentialStore _credentialStore;
    private readonly IContentRepository _contentRepository;

    public TranslationJobProcessor(
        ITranslationJobStore jobStore,
        ITranslationMemoryStore memoryStore,
        IContentPropertyReader propertyReader,
        IProviderCatalog providerCatalog,
        ICredentialStore credentialStore,
        IContentRepository contentRepository)
    {
        _jobStore = jobStore;
        _memoryStore = memoryStore;
        _propertyReader = propertyReader;
        _providerCatalog = providerCatalog;
        _credentialStore = credentialStore;
        _contentRepository = contentRepository;
    }

    public async Task ProcessAsync(Guid jobId, PerformContext? context)
    {
        // ShutdownToken is raised when the Hangfire server stops; without a context nothing
        // cancels the run.
        var ct = context?.CancellationToken.ShutdownToken ?? CancellationToken.None;
        var job = await _jobStore.GetJobAsync(jobId, ct);
        // A missing job, or one cancelled before it started, is left as it is.
        if (job is null || job.Status == TranslationJobStatus.Cancelled)
            return;

        await _jobStore.UpdateJobStatusAsync(jobId, TranslationJobStatus.Running, ct);
        int completed = 0, failed = 0, cached = 0;

        // Items are loaded once, so items added after the run starts are not processed.
        foreach (var item in await _jobStore.GetJobItemsAsync(jobId, ct))
        {
            // Counters already written stay, and the status stays Cancelled.
            if ((await _jobStore.GetJobAsync(jobId, ct))?.Status == TranslationJobStatus.Cancelled)
                return;

            try
            {
                var (status, providerId) = await TranslateItemAsync(job, item, ct);
                await _jobStore.UpdateItemAsync(item.ItemId, status, providerId, null, ct);
                if (status == TranslationJobItemStatus.Cached) cached++;
                else completed++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                failed++;
                // The error detail is the exception text, for example "Provider 'x' is not
                // registered.".
                await _jobStore.UpdateItemAsync(item.ItemId, TranslationJobItemStatus.Failed, null, ex.Message, ct);
            }

            // Written after every item so progress shows while the job runs.
            await _jobStore.UpdateJobCountersAsync(jobId, completed, failed, cached, ct);
        }

        // A cancel that arrives during the last item is kept rather than replaced by a final
        // status.
        if ((await _jobStore.GetJobAsync(jobId, ct))?.Status == TranslationJobStatus.Cancelled)
            return;
        // Failed only when nothing succeeded: 3 failed and 0 done gives Failed, 3 failed and 1
        // cached gives Completed, and a job with no items gives Completed.
        var allFailed = failed > 0 && completed + cached == 0;
        await _jobStore.UpdateJobStatusAsync(jobId, allFailed ? TranslationJobStatus.Failed : TranslationJobStatus.Completed, ct);
    }

    private async Task<(TranslationJobItemStatus Status, string? ProviderId)> TranslateItemAsync(
        TranslationJob job, TranslationJobItem item, CancellationToken ct)
    {
        var source = await _propertyReader.GetTranslatablePropertiesAsync(
            item.ContentId, job.SourceLanguage, item.TranslateName, item.TranslateSlug, ct);
        // The exception fails only this item; the loop moves on.
        if (source.Count == 0)
            throw new InvalidOperationException($"Content {item.ContentId} has no translatable text in '{job.SourceLanguage}'.");

        // The hash covers unit names, order, content types and values, so changing any one forces
        // a new provider call.
        var sourceHash = HashSource(source);
        var memory = item.ContentGuid == Guid.Empty ? null : await _memoryStore.GetAsync(item.ContentGuid, job.TargetLanguage, ct);
        if (memory is not null && memory.SourceHash == sourceHash)
        {
            WriteTargetVersion(item, job.TargetLanguage, memory.Translations);
            // No provider was used, so the item's actual provider stays null.
            return (TranslationJobItemStatus.Cached, null);
        }

        var providerId = item.AssignedProviderId
                         ?? throw new InvalidOperationException("No enabled translation provider is routed for this language pair.");
        var provider = _providerCatalog.GetById(providerId)
                       ?? throw new InvalidOperationException($"Provider '{providerId}' is not registered.");
        var record = await _credentialStore.GetAsync(providerId, ct);
        // Throws when no record exists or when either flag is false.
        if (record is not { IsEnabled: true, IsConfigured: true })
            throw new InvalidOperationException($"Provider '{providerId}' is not enabled and configured.");

        // The provider codes, when set, override the CMS codes, e.g. a job from en to pt-BR can
        // send "PT-BR" to the provider.
        var texts = await provider.TranslateAsync(
            new ProviderCredentials { ProviderId = providerId, Values = record.Values },
            source.Select(p => new TranslationSegment(p.Value, p.ContentType == SegmentContentType.Html)).ToList(),
            job.ProviderSourceLanguage ?? job.SourceLanguage,
            job.ProviderTargetLanguage ?? job.TargetLanguage,
            ct);
        // Answers are matched by index: fewer answers than units, or two units with the same name,
        // throw and fail the item.
        var translations = source.Select((p, i) => (p.Name, Text: texts[i])).ToDictionary(t => t.Name, t => t.Text);

        // The version is written before the memory save, so a failed write leaves no memory entry.
        WriteTargetVersion(item, job.TargetLanguage, translations);
        if (item.ContentGuid != Guid.Empty)
            await _memoryStore.SaveAsync(item.ContentGuid, job.TargetLanguage, sourceHash, translations, ct);
        return (TranslationJobItemStatus.Completed, providerId);
    }

    /// <summary>
    /// Writes the translated units into the target-language version, created from the master when
    /// missing. Names follow the property reader: PageName, PageURLSegment, Block.Inner and List[i].
    /// </summary>
    private void WriteTargetVersion(TranslationJobItem item, string targetLanguage, IReadOnlyDictionary<string, string> translations)
    {
        // A reference built from the id alone, with no work id.
        var contentRef = new ContentReference(item.ContentId);
        // Content loaded from the repository is read-only, so an existing version is cloned before
        // editing; otherwise a new language branch is created.
        var target = _contentRepository.TryGet<ContentData>(contentRef, new LanguageSelector(targetLanguage), out var existing)
            ? existing.CreateWritableClone()
            : _contentRepository.CreateLanguageBranch<ContentData>(contentRef, CultureInfo.GetCultureInfo(targetLanguage));

        foreach (var (name, text) in translations)
        {
            // PageName sets the name of any content; PageURLSegment is set only on pages, and on
            // other content it goes to SetValue as a plain property name.
            if (name == "PageName")
                target.Name = text;
            else if (name == "PageURLSegment" && target is PageData page)
                page.URLSegment = text;
            else
                SetValue(target, name, text);
        }

        var publish = string.Equals(item.PublishState, "Published", StringComparison.OrdinalIgnoreCase)
                      || string.Equals(item.PublishState, "Publish", StringComparison.OrdinalIgnoreCase);
        // CheckIn saves the version without publishing it.
        _contentRepository.Save(target, publish ? SaveAction.Publish : SaveAction.CheckIn);
    }

    private static void SetValue(ContentData content, string name, string text)
    {
        // "Hero.Heading" clones the block in Hero, sets Heading on the clone and stores the clone
        // back; deeper paths recurse, and a first segment that is not a block falls through to the
        // next checks with the full name.
        var dot = name.IndexOf('.');
        if (dot > 0 && content.Property[name[..dot]] is { Value: ContentData block } blockProperty)
        {
            var blockCopy = block.CreateWritableClone();
            SetValue(blockCopy, name[(dot + 1)..], text);
            blockProperty.Value = blockCopy;
            return;
        }

        // "Items[2]" gives bracket 5, index 2 and list property Items; an index at or past the end
        // changes nothing.
        var bracket = name.IndexOf('[');
        if (bracket > 0 && name.EndsWith(']') && int.TryParse(name[(bracket + 1)..^1], out var index)
            && content.Property[name[..bracket]] is { } listProperty)
        {
            if (listProperty.Value is ArrayList checkBoxItems && index < checkBoxItems.Count)
                listProperty.Value = new ArrayList(checkBoxItems) { [index] = text };
            else if (listProperty.Value is IEnumerable<string> stringItems && stringItems.ToArray() is { } array && index < array.Length)
            {
                array[index] = text;
                listProperty.Value = array;
            }
            // Returns whenever the list property exists, so the full name is never tried as a
            // plain property.
            return;
        }

        // Names with no matching property are skipped silently.
        if (content.Property[name] is { } property)
            property.Value = text;
    }

    private static string HashSource(IReadOnlyList<ContentProperty> source)
    {
        // U+001F separates units and U+001E separates name, content type and value, so "ab"+"c"
        // and "a"+"bc" hash apart.
        var text = string.Join("\u001f", source.Select(p => $"{p.Name}\u001e{p.ContentType}\u001e{p.Value}"));
        // Always 64 uppercase hex characters, the form stored as the memory entry's SourceHash.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }
}
