/*
 * Stores provider credentials and routing rules in PostgreSQL through OlmDatabase. Credential
 * values are stored as one JSON object per provider. When a record is read, the provider catalog
 * is consulted to decide whether that record counts as configured. Routing rules are always
 * replaced as a whole set within one transaction and read back in sort order.
 */
using System.Text.Json;
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Infrastructure.Stores;

/// <summary>
/// Provider credentials in PostgreSQL. A record counts as configured when every required
/// credential field of its provider has a stored value.
/// </summary>
public sealed class PostgresCredentialStore : ICredentialStore
{
    private const string SelectSql =
        "SELECT provider_id, is_enabled, values_json::text, last_validated, validation_failed, validation_error FROM olm_credentials";

    private readonly OlmDatabase _db;
    private readonly IProviderCatalog _catalog;

    public PostgresCredentialStore(OlmDatabase db, IProviderCatalog catalog)
    {
        _db = db;
        _catalog = catalog;
    }

    public async Task<IReadOnlyList<ProviderCredentialRecord>> GetAllAsync(CancellationToken ct = default) =>
        await _db.QueryAsync(SelectSql + " ORDER BY provider_id", Map, ct);

    /// <summary>
    /// The provider id is compared in lower case, so "MTService" finds a row stored as "mtservice".
    /// </summary>
    public async Task<ProviderCredentialRecord?> GetAsync(string providerId, CancellationToken ct = default) =>
        (await _db.QueryAsync(SelectSql + " WHERE lower(provider_id) = lower(@id)", Map, ct, ("id", providerId))).FirstOrDefault();

    /// <summary>
    /// Upserts on provider_id, so every stored column, including the values and the validation
    /// fields, is overwritten on each save.
    /// </summary>
    public Task SaveAsync(string providerId, bool isEnabled, IReadOnlyDictionary<string, string> values, DateTime? lastValidated,
        CancellationToken ct = default, bool validationFailed = false, string? validationError = null) =>
        _db.ExecuteAsync(
            """
            INSERT INTO olm_credentials (provider_id, is_enabled, values_json, last_validated, validation_failed, validation_error)
            VALUES (@id, @enabled, @values::jsonb, @validated, @failed, @error)
            ON CONFLICT (provider_id) DO UPDATE SET is_enabled = EXCLUDED.is_enabled, values_json = EXCLUDED.values_json,
                last_validated = EXCLUDED.last_validated, validation_failed = EXCLUDED.validation_failed,
                validation_error = EXCLUDED.validation_error
            """,
            ct, ("id", providerId), ("enabled", isEnabled), ("values", JsonSerializer.Serialize(values)),
            ("validated", OlmDatabase.Utc(lastValidated)), ("failed", validationFailed), ("error", validationError));

    public Task DeleteAsync(string providerId, CancellationToken ct = default) =>
        _db.ExecuteAsync("DELETE FROM olm_credentials WHERE lower(provider_id) = lower(@id)", ct, ("id", providerId));

    /// <summary>
    /// Map is an instance method, not static, because it needs the catalog to work out
    /// IsConfigured.
    /// </summary>
    private ProviderCredentialRecord Map(Npgsql.NpgsqlDataReader r)
    {
        var providerId = r.GetString(0);
        // The values are copied into a case-insensitive dictionary so lookups such as "ApiKey"
        // match keys stored in any casing.
        var values = new Dictionary<string, string>(
            JsonSerializer.Deserialize<Dictionary<string, string>>(r.GetString(2)) ?? new(), StringComparer.OrdinalIgnoreCase);
        var provider = _catalog.GetById(providerId);
        return new ProviderCredentialRecord
        {
            ProviderId = providerId,
            IsEnabled = r.GetBoolean(1),
            Values = values,
            IsConfigured = provider is not null
                           && provider.CredentialFields.Where(f => f.IsRequired).All(f => !string.IsNullOrWhiteSpace(values.GetValueOrDefault(f.Key))),
            LastValidated = OlmDatabase.Time(r, 3),
            ValidationFailed = r.GetBoolean(4),
            ValidationError = OlmDatabase.Nullable<string>(r, 5),
        };
    }
}

/// <summary>Routing rules in PostgreSQL; saving replaces the whole set.</summary>
public sealed class PostgresRoutingRuleStore : IRoutingRuleStore
{
    private readonly OlmDatabase _db;

    public PostgresRoutingRuleStore(OlmDatabase db) => _db = db;

    public async Task<IReadOnlyList<TranslationRoutingRule>> GetAllAsync(CancellationToken ct = default) =>
        await _db.QueryAsync(
            "SELECT id, sort_order, label, source_language, target_language, provider_id, is_enabled FROM olm_routing_rules ORDER BY sort_order",
            r => new TranslationRoutingRule
            {
                Id = r.GetGuid(0),
                Order = r.GetInt32(1),
                Label = OlmDatabase.Nullable<string>(r, 2),
                SourceLanguage = OlmDatabase.Nullable<string>(r, 3),
                TargetLanguage = OlmDatabase.Nullable<string>(r, 4),
                ProviderId = r.GetString(5),
                IsEnabled = r.GetBoolean(6),
            }, ct);

    /// <summary>
    /// The delete and the inserts share one transaction, so a failed insert leaves the earlier rule
    /// set in place; an empty list just clears every rule.
    /// </summary>
    public Task SaveAllAsync(IReadOnlyList<TranslationRoutingRule> rules, CancellationToken ct = default) =>
        _db.ExecuteBatchAsync(
            rules.Select(rule => (
                "INSERT INTO olm_routing_rules (id, sort_order, label, source_language, target_language, provider_id, is_enabled) VALUES (@id, @order, @label, @source, @target, @provider, @enabled)",
                new (string, object?)[]
                {
                    ("id", rule.Id), ("order", rule.Order), ("label", rule.Label), ("source", rule.SourceLanguage),
                    ("target", rule.TargetLanguage), ("provider", rule.ProviderId), ("enabled", rule.IsEnabled),
                }))
                .Prepend(("DELETE FROM olm_routing_rules", Array.Empty<(string, object?)>())),
            ct);
}
