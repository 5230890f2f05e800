/*
 * Serves the saved translation routing rules to admin clients and replaces the whole set on save.
 * SaveAll first rejects the request if any rule names a provider id that the provider catalog does
 * not list. It then rebuilds every rule from its request position and hands the full list to the
 * rule store. Both endpoints shape their output through ToDto.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using OptiLanguageMaster.Cms.Dtos;
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Cms.Controllers;

[ApiController]
[Route("api/optilanguagemaster/routing-rules")]
[Authorize(Policy = "OlmAccess")]
public sealed class RoutingRulesController : ControllerBase
{
    private readonly IRoutingRuleStore _ruleStore;
    private readonly IProviderCatalog _providerCatalog;

    public RoutingRulesController(IRoutingRuleStore ruleStore, IProviderCatalog providerCatalog)
    {
        _ruleStore = ruleStore;
        _providerCatalog = providerCatalog;
    }

    [HttpGet]
    public async Task<IActionResult> GetAll(CancellationToken ct)
    {
        var rules = await _ruleStore.GetAllAsync(ct);
        return Ok(rules.Select(ToDto));
    }

    [HttpPut]
    public async Task<IActionResult> SaveAll([FromBody] SaveRoutingRulesRequest request, CancellationToken ct)
    {
        // Provider ids are compared ignoring case, so a rule's id matches a catalog id that
        // differs only in letter case.
        var knownProviderIds = _providerCatalog.GetAll()
            .Select(p => p.ProviderId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Distinct uses default case-sensitive string equality, so the same unknown id in two
        // casings is reported twice.
        var invalidProviders = request.Rules
            .Where(r => !knownProviderIds.Contains(r.ProviderId))
            .Select(r => r.ProviderId)
            .Distinct()
            .ToList();

        if (invalidProviders.Count > 0)
        {
            return BadRequest(new
            {
                error = "One or more rules reference unknown providers.",
                unknownProviders = invalidProviders
            });
        }

        // Order is the position in the request body: the third rule gets Order 2, whatever order
        // the client sent. An empty Guid gets a fresh id, and blank or whitespace languages are
        // stored as null.
        var rules = request.Rules
            .Select((dto, index) => new TranslationRoutingRule
            {
                Id = dto.Id == Guid.Empty ? Guid.NewGuid() : dto.Id,
                Order = index,
                Label = dto.Label,
                SourceLanguage = string.IsNullOrWhiteSpace(dto.SourceLanguage) ? null : dto.SourceLanguage,
                TargetLanguage = string.IsNullOrWhiteSpace(dto.TargetLanguage) ? null : dto.TargetLanguage,
                ProviderId = dto.ProviderId,
                IsEnabled = dto.IsEnabled
            })
            .ToList();

        await _ruleStore.SaveAllAsync(rules, ct);

        // Returns the rules as built here, including any newly generated ids, rather than reading
        // them back from the store.
        return Ok(rules.Select(ToDto));
    }

    private static RoutingRuleDto ToDto(TranslationRoutingRule rule) => new()
    {
        Id = rule.Id,
        Order = rule.Order,
        Label = rule.Label,
        SourceLanguage = rule.SourceLanguage,
        TargetLanguage = rule.TargetLanguage,
        ProviderId = rule.ProviderId,
        IsEnabled = rule.IsEnabled
    };
}
