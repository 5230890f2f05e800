/*
 * Lists every language branch of the site as code, display name and enabled flag, sorted by
 * display name.
 */
using EPiServer.DataAbstraction;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using OptiLanguageMaster.Cms.Dtos;

namespace OptiLanguageMaster.Cms.Controllers;

[ApiController]
[Route("api/optilanguagemaster/languages")]
[Authorize(Policy = "OlmAccess")]
public sealed class LanguagesController : ControllerBase
{
    private readonly ILanguageBranchRepository _languageBranchRepository;

    public LanguagesController(ILanguageBranchRepository languageBranchRepository)
    {
        _languageBranchRepository = languageBranchRepository;
    }

    [HttpGet]
    public IActionResult GetAll()
    {
        // ListAll also returns disabled branches, and IsEnabled marks them; sorting is by the
        // culture's display name, not its code.
        var dtos = _languageBranchRepository.ListAll()
            .Select(b => new LanguageDto
            {
                Code = b.Culture.Name,
                DisplayName = b.Culture.DisplayName,
                IsEnabled = b.Enabled,
            })
            .OrderBy(l => l.DisplayName);

        return Ok(dtos);
    }
}
