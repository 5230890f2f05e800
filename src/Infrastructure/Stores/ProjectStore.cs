/*
 * Stores translation projects and their items in PostgreSQL through OlmDatabase. A project row
 * keeps only its name, status, creator and times. Its item count and language pairs are worked out
 * on every load by grouping its item rows. Creating a project inserts the project row and its
 * items in one transaction, and AddItemsAsync reuses the same item inserts. Items are read back
 * ordered by when they were added, then by content id.
 */
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Infrastructure.Stores;

/// <summary>Translation projects and their items in PostgreSQL; count and language pairs come from the items.</summary>
public sealed class PostgresTranslationProjectStore : ITranslationProjectStore
{
    /// <summary>
    /// The INSERT in InsertItems and the ordinals in MapItem both follow this column order.
    /// </summary>
    private const string ItemColumns =
        "id, project_id, content_id, content_guid, content_name, source_language, target_language, publish_state, translate_name, translate_slug, provider_id, provider_target_language, added_at";

    private readonly OlmDatabase _db;

    public PostgresTranslationProjectStore(OlmDatabase db) => _db = db;

    public Task<IReadOnlyList<TranslationProject>> GetAllAsync(CancellationToken ct = default) => LoadAsync(null, ct);

    public async Task<TranslationProject?> GetAsync(Guid projectId, CancellationToken ct = default) =>
        (await LoadAsync(projectId, ct)).FirstOrDefault();

    public async Task<IReadOnlyList<ProjectItem>> GetItemsAsync(Guid projectId, CancellationToken ct = default) =>
        await _db.QueryAsync($"SELECT {ItemColumns} FROM olm_project_items WHERE project_id = @id ORDER BY added_at, content_id",
            MapItem, ct, ("id", projectId));

    public Task CreateAsync(TranslationProject project, IReadOnlyList<ProjectItem> items, CancellationToken ct = default) =>
        _db.ExecuteBatchAsync(
            InsertItems(project.Id, items).Prepend((
                "INSERT INTO olm_projects (id, name, status, created_by, created_at, completed_at) VALUES (@id, @name, @status, @by, @at, @completed)",
                new (string, object?)[]
                {
                    ("id", project.Id), ("name", project.Name), ("status", project.Status), ("by", project.CreatedBy),
                    ("at", OlmDatabase.Utc(project.CreatedAt)), ("completed", OlmDatabase.Utc(project.CompletedAt)),
                })),
            ct);

    public Task AddItemsAsync(Guid projectId, IReadOnlyList<ProjectItem> items, CancellationToken ct = default) =>
        _db.ExecuteBatchAsync(InsertItems(projectId, items), ct);

    public Task RemoveItemAsync(Guid itemId, CancellationToken ct = default) =>
        _db.ExecuteAsync("DELETE FROM olm_project_items WHERE id = @id", ct, ("id", itemId));

    /// <summary>
    /// count(*) is returned as a 64-bit value and narrowed to int.
    /// </summary>
    public async Task<int> GetProjectItemCountAsync(Guid projectId, CancellationToken ct = default) =>
        (int)(await _db.QueryAsync("SELECT count(*) FROM olm_project_items WHERE project_id = @id", r => r.GetInt64(0), ct, ("id", projectId)))[0];

    /// <summary>
    /// Only the project row is targeted here; items are not deleted in this statement.
    /// </summary>
    public Task DeleteAsync(Guid projectId, CancellationToken ct = default) =>
        _db.ExecuteAsync("DELETE FROM olm_projects WHERE id = @id", ct, ("id", projectId));

    public Task CompleteAsync(Guid projectId, CancellationToken ct = default) =>
        _db.ExecuteAsync("UPDATE olm_projects SET status = 'Completed', completed_at = @at WHERE id = @id", ct, ("id", projectId), ("at", DateTime.UtcNow));

    public async Task<IReadOnlyList<ProjectItem>> GetItemsByContentIdsAsync(Guid projectId, IReadOnlyList<int> contentIds, CancellationToken ct = default) =>
        await _db.QueryAsync($"SELECT {ItemColumns} FROM olm_project_items WHERE project_id = @id AND content_id = ANY(@ids) ORDER BY added_at, content_id",
            MapItem, ct, ("id", projectId), ("ids", contentIds.ToArray()));

    private async Task<IReadOnlyList<TranslationProject>> LoadAsync(Guid? projectId, CancellationToken ct)
    {
        // With no id, both queries below load every project; with one, the same filter and
        // parameter are applied to each.
        var where = projectId is null ? "" : " WHERE p.id = @id";
        var parameters = projectId is null ? Array.Empty<(string, object?)>() : new (string, object?)[] { ("id", projectId.Value) };
        // The first query counts items per project and language pair; joining olm_projects lets
        // the same WHERE p.id filter apply to it.
        var pairs = (await _db.QueryAsync(
                "SELECT i.project_id, i.source_language, i.target_language, count(*) FROM olm_project_items i JOIN olm_projects p ON p.id = i.project_id"
                + where + " GROUP BY i.project_id, i.source_language, i.target_language ORDER BY i.source_language, i.target_language",
                r => (Project: r.GetGuid(0), Pair: new LanguagePair(r.GetString(1), r.GetString(2)), Count: r.GetInt64(3)), ct, parameters))
            .ToLookup(p => p.Project);
        return await _db.QueryAsync(
            "SELECT p.id, p.name, p.status, p.created_by, p.created_at, p.completed_at FROM olm_projects p" + where + " ORDER BY p.created_at DESC",
            r => new TranslationProject
            {
                Id = r.GetGuid(0),
                Name = r.GetString(1),
                Status = r.GetString(2),
                CreatedBy = OlmDatabase.Nullable<string>(r, 3),
                CreatedAt = r.GetDateTime(4),
                CompletedAt = OlmDatabase.Time(r, 5),
                ItemCount = (int)pairs[r.GetGuid(0)].Sum(p => p.Count),
                LanguagePairs = pairs[r.GetGuid(0)].Select(p => p.Pair).ToList(),
            }, ct, parameters);
    }

    /// <summary>
    /// Returns the statements unexecuted, so CreateAsync can place the project insert ahead of them
    /// and both methods can run them inside ExecuteBatchAsync.
    /// </summary>
    private static IEnumerable<(string, (string, object?)[])> InsertItems(Guid projectId, IReadOnlyList<ProjectItem> items) =>
        items.Select(item => (
            $"INSERT INTO olm_project_items ({ItemColumns}) VALUES (@id, @project, @content, @guid, @name, @source, @target, @publish, @tname, @tslug, @provider, @ptarget, @added)",
            new (string, object?)[]
            {
                ("id", item.Id), ("project", projectId), ("content", item.ContentId), ("guid", item.ContentGuid), ("name", item.ContentName),
                ("source", item.SourceLanguage), ("target", item.TargetLanguage), ("publish", item.PublishState), ("tname", item.TranslateName),
                ("tslug", item.TranslateSlug), ("provider", item.ProviderId), ("ptarget", item.ProviderTargetLanguage),
                ("added", OlmDatabase.Utc(item.AddedAt)),
            }));

    private static ProjectItem MapItem(Npgsql.NpgsqlDataReader r) => new()
    {
        Id = r.GetGuid(0),
        ProjectId = r.GetGuid(1),
        ContentId = r.GetInt32(2),
        ContentGuid = r.GetGuid(3),
        ContentName = OlmDatabase.Nullable<string>(r, 4),
        SourceLanguage = r.GetString(5),
        TargetLanguage = r.GetString(6),
        PublishState = OlmDatabase.Nullable<string>(r, 7),
        TranslateName = r.GetBoolean(8),
        TranslateSlug = r.GetBoolean(9),
        ProviderId = OlmDatabase.Nullable<string>(r, 10),
        ProviderTargetLanguage = OlmDatabase.Nullable<string>(r, 11),
        AddedAt = r.GetDateTime(12),
    };
}
