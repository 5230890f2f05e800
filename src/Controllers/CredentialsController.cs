/*
 * Serves the provider-credentials back-office API behind the "OlmAccess" policy, joining the
 * provider catalog's field definitions with the records in the credential store. GetAll returns
 * one entry per catalog provider, with status from its stored record and only the values of fields
 * not marked secret. Save and Test both build a case-insensitive copy of the stored values and lay
 * the submitted values over it before writing back. Test also runs the provider's own validation
 * and stores the result, so a later GetAll shows it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using OptiLanguageMaster.Cms.Dtos;
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Cms.Controllers;

[ApiController]
[Route("api/optilanguagemaster/credentials")]
[Authorize(Policy = "OlmAccess")]
public sealed class CredentialsController : ControllerBase
{
    private readonly ICredentialStore _credentialStore;
    private readonly IProviderCatalog _providerCatalog;

    public CredentialsController(ICredentialStore credentialStore, IProviderCatalog providerCatalog)
    {
        _credentialStore = credentialStore;
        _providerCatalog = providerCatalog;
    }

    [HttpGet]
    public async Task<IActionResult> GetAll(CancellationToken ct)
    {
        var storedRecords = await _credentialStore.GetAllAsync(ct);
        // ToDictionary throws if two stored records share a provider id that differs only by case.
        var storedByProvider = storedRecords.ToDictionary(r => r.ProviderId, StringComparer.OrdinalIgnoreCase);

        var dtos = _providerCatalog.GetAll().Select(provider =>
        {
            // When a catalog provider has no stored record, record stays null and every status
            // flag below falls back to false or null.
            storedByProvider.TryGetValue(provider.ProviderId, out var record);
            var values = record?.Values ?? new Dictionary<string, string>();

            // Only non-secret configuration and credential values are returned;
            // secrets stay server-side.
            var configKeys = provider.ConfigurationFields
                .Where(f => !f.IsSecret)
                .Select(f => f.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Stored keys are kept only if they match a non-secret configuration field, so secret
            // values and keys unknown to the catalog are dropped.
            var configValues = values
                .Where(kv => configKeys.Contains(kv.Key))
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);

            var nonSecretCredentialKeys = provider.CredentialFields
                .Where(f => !f.IsSecret)
                .Select(f => f.Key)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var nonSecretCredentialValues = values
                .Where(kv => nonSecretCredentialKeys.Contains(kv.Key))
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);

            return new ProviderInfoDto
            {
                ProviderId = provider.ProviderId,
                DisplayName = provider.DisplayName,
                IsConfigured = record?.IsConfigured ?? false,
                IsEnabled = record?.IsEnabled ?? false,
                LastValidated = record?.LastValidated,
                ValidationFailed = record?.ValidationFailed ?? false,
                ValidationError = record?.ValidationError,
                Fields = provider.CredentialFields.Select(MapField).ToList(),
                ConfigFields = provider.ConfigurationFields.Select(MapField).ToList(),
                ConfigValues = configValues,
                NonSecretCredentialValues = nonSecretCredentialValues
            };
        });

        return Ok(dtos);
    }

    [HttpPost("{providerId}")]
    public async Task<IActionResult> Save(string providerId, [FromBody] SaveCredentialsRequest request, CancellationToken ct)
    {
        var provider = _providerCatalog.GetById(providerId);
        if (provider is null)
        {
            return NotFound(new { error = "Provider '" + providerId + "' is not registered." });
        }

        var secretKeys = provider.CredentialFields
            .Concat(provider.ConfigurationFields)
            .Where(f => f.IsSecret)
            .Select(f => f.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Load existing record to preserve secret values left blank by the UI.
        var existing = await _credentialStore.GetAsync(providerId, ct);
        // The copy starts from every stored value, so any key the request leaves out is kept
        // unchanged.
        var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (existing is not null)
        {
            foreach (var kv in existing.Values)
            {
                merged[kv.Key] = kv.Value;
            }
        }
        
        foreach (var kv in request.Values)
        {
            // A blank string for a *secret* field means "do not change this value".
            // We preserve the existing server-side value (e.g., API keys that are
            // never sent back to the client and would otherwise wipe out the key).
            // For *non-secret* fields (Region, Formality, endpoint URL), an empty
            // string is a legitimate "clear this value" operation (revert to default),
            // so the stored value is removed.
            if (string.IsNullOrWhiteSpace(kv.Value))
            {
                // Example: stored {ApiKey:"abc", Region:"eu"} with ApiKey secret and request
                // {ApiKey:"", Region:" "} gives {ApiKey:"abc"}, because whitespace-only counts as
                // blank.
                if (!secretKeys.Contains(kv.Key))
                {
                    merged.Remove(kv.Key);
                }
            }
            else
            {
                merged[kv.Key] = kv.Value;
            }
        }

        // Saving always passes a null LastValidated and clears the failure flag and error, so any
        // earlier test outcome is reset by the next save.
        await _credentialStore.SaveAsync(providerId, request.IsEnabled, merged, null, ct, validationFailed: false, validationError: null);
        return Ok(new { success = true });
    }

    [HttpPost("{providerId}/test")]
    public async Task<IActionResult> Test(string providerId, [FromBody] TestCredentialsRequest request, CancellationToken ct)
    {
        var provider = _providerCatalog.GetById(providerId);
        if (provider is null)
        {
            return NotFound(new { error = "Provider '" + providerId + "' is not registered." });
        }

        // Merge the submitted form values over the stored ones so blank
        // secrets fall back to the server-side values.
        var existing = await _credentialStore.GetAsync(providerId, ct);
        var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (existing is not null)
        {
            foreach (var kv in existing.Values)
            {
                merged[kv.Key] = kv.Value;
            }
        }
        // Unlike Save, a blank value never removes a key here, secret or not. The test uses the
        // stored value instead, and that merged set is what gets persisted below.
        foreach (var kv in request.Values)
        {
            if (!string.IsNullOrWhiteSpace(kv.Value))
            {
                merged[kv.Key] = kv.Value;
            }
        }

        var creds = new ProviderCredentials
        {
            ProviderId = providerId,
            Values = merged
        };

        ProviderValidationResult result;
        try
        {
            result = await provider.ValidateCredentialsAsync(creds, ct);
        }
        catch (Exception ex)
        {
            // An exception from the provider becomes a failed result carrying its message, so the
            // outcome is still stored and the endpoint returns 200. A pass then stamps
            // LastValidated with the current UTC time. A failure keeps the previous timestamp and
            // stores the error text.
            result = ProviderValidationResult.Failure(ex.Message);
        }

        // Persist the outcome alongside the merged field values; the enabled
        // flag is left as it was stored.
        await _credentialStore.SaveAsync(
            providerId,
            existing?.IsEnabled ?? false,
            merged,
            result.IsValid ? DateTime.UtcNow : existing?.LastValidated,
            ct,
            validationFailed: !result.IsValid,
            validationError: result.IsValid ? null : result.Error);

        // When a failure has no error text, the client gets a fixed message, while the stored
        // record keeps a null error.
        return Ok(new TestCredentialsResponse
        {
            Success = result.IsValid,
            Error = result.IsValid ? null : (result.Error ?? "Credentials could not be validated against the provider API.")
        });
    }

    [HttpDelete("{providerId}")]
    public async Task<IActionResult> Delete(string providerId, CancellationToken ct)
    {
        // The provider id is not checked against the catalog here, so the response is 204 for any
        // id.
        await _credentialStore.DeleteAsync(providerId, ct);
        return NoContent();
    }

    /// <summary>
    /// Null Options stay null in the DTO rather than becoming an empty list.
    /// </summary>
    private static CredentialFieldDto MapField(ProviderCredentialField f) => new()
    {
        Key = f.Key,
        Label = f.Label,
        IsSecret = f.IsSecret,
        Placeholder = f.Placeholder,
        FieldType = f.FieldType,
        DefaultValue = f.DefaultValue,
        Min = f.Min,
        Max = f.Max,
        Step = f.Step,
        Options = f.Options?.Select(o => new FieldOptionDto { Value = o.Value, Label = o.Label }).ToList()
    };
}
