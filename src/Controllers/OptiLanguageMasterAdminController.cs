/*
 * Serves the add-on's three admin pages and the embedded JS and CSS files behind them. When the
 * assembly that holds ContentReference reports major version 13 or higher, each page is built as
 * inline HTML. That HTML loads the CMS navigation resources from the versioned shell path and the
 * page's own bundle; below version 13 a Razor view is rendered instead. Both paths add a content
 * hash to bundle URLs as ?v=, which Resource ignores; it only looks up the embedded file and
 * serves it with a one-year immutable cache header. All three static values are computed once,
 * when the type is first used.
 */
using EPiServer.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;

namespace OptiLanguageMaster.Cms.Controllers;

[Route("EPiServer/optilanguagemaster")]
[Authorize(Policy = "OlmAccess")]
public sealed class OptiLanguageMasterAdminController : Controller
{
    /// <summary>
    /// If the assembly version is null, the lifted comparison is false, so the Razor-view path is
    /// used.
    /// </summary>
    private static readonly bool _isCms13 =
        typeof(ContentReference).Assembly.GetName().Version?.Major >= 13;

    // CMS shell version for ClientResources URLs (e.g. "13.45.1")
    private static readonly string _shellVersion = GetShellVersion();

    // Resource version = content hash prefix, computed once at startup.
    // Changes automatically every time the DLL is rebuilt, busting all browser caches.
    private static readonly string _resourceVersion = ComputeResourceVersion();

    private static string GetShellVersion()
    {
        var v = typeof(ContentReference).Assembly.GetName().Version!;
        return $"{v.Major}.{v.Minor}.{v.Build}";
    }

    /// <summary>
    /// All embedded files under the dist prefix are concatenated in name order, so the hash changes
    /// whenever any of their bytes change.
    /// </summary>
    private static string ComputeResourceVersion()
    {
        var asm = Assembly.GetExecutingAssembly();
        using var sha = SHA256.Create();
        using var combined = new MemoryStream();
        foreach (var name in asm.GetManifestResourceNames()
            .Where(n => n.StartsWith("OptiLanguageMaster.Cms.ClientResources.dist."))
            .OrderBy(n => n))
        {
            using var s = asm.GetManifestResourceStream(name)!;
            s.CopyTo(combined);
        }
        // The SHA-256 digest is hex-encoded and cut to its first 8 characters, then lowercased; a
        // digest starting "A1B2C3D4" yields "a1b2c3d4".
        return Convert.ToHexString(sha.ComputeHash(combined.ToArray())).Substring(0, 8).ToLowerInvariant();
    }

    [Route("")]
    [Route("settings")]
    public IActionResult Settings()
    {
        // The CMS 13 branch puts the version into the generated HTML, so ViewData is set only for
        // the view path.
        if (_isCms13)
            return Content(Cms13Page("settings", "olm-settings-root"), "text/html");
        // The view receives the hash under the "rv" key.
        ViewData["rv"] = _resourceVersion;
        return View();
    }

    [Route("translation")]
    public IActionResult Translation()
    {
        if (_isCms13)
            return Content(Cms13Page("translation", "olm-translation-root"), "text/html");
        ViewData["rv"] = _resourceVersion;
        return View();
    }

    [Route("projects")]
    public IActionResult Projects()
    {
        if (_isCms13)
            return Content(Cms13Page("projects", "olm-projects-root"), "text/html");
        ViewData["rv"] = _resourceVersion;
        return View();
    }

    // Serves embedded JS/CSS assets. Long-lived cache is safe because URLs carry ?v=<resource hash>.
    [Route("/optilanguagemaster/resources/{file}")]
    [AllowAnonymous]
    public IActionResult Resource(string file)
    {
        // Requests are limited by extension alone, and any other file name gets 404.
        var allowed = file.EndsWith(".js", StringComparison.OrdinalIgnoreCase) ||
                      file.EndsWith(".css", StringComparison.OrdinalIgnoreCase);
        if (!allowed) return NotFound();

        // The requested name is appended to the same namespace prefix the hash uses, so only
        // embedded dist resources can be found.
        var resourceName = $"OptiLanguageMaster.Cms.ClientResources.dist.{file}";
        // File takes the stream and disposes it after writing the response.
        var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
        if (stream is null) return NotFound();

        var contentType = file.EndsWith(".js", StringComparison.OrdinalIgnoreCase)
            ? "application/javascript"
            : "text/css";
        // The cache lifetime is one year in seconds.
        Response.Headers["Cache-Control"] = "public, max-age=31536000, immutable";
        return File(stream, contentType);
    }

    // On CMS 13 the pages are served as static shell HTML instead of Razor Views;
    // the 12.x View path above is unchanged.
    // Static shell HTML with two independent CMS resources:
    //   (a) CMS navigation island — axiom styles.css + navigation.bundle.css (left nav drawer + top bar)
    //   (b) React island — <bundle>.js connects to #<rootId>
    private static string Cms13Page(string bundle, string rootId)
    {
        // The cultures come from the current request and feed the navigation element's data
        // attributes.
        var uiCulture = CultureInfo.CurrentUICulture;
        var culture = CultureInfo.CurrentCulture;

        // CMS client resources are static files under the CMS installation's ClientResources folder,
        // which is mounted at the site root under Optimizely/Shell/<version>.
        var cmsStaticBase = "/Optimizely/Shell/" + _shellVersion;

        // The string is a raw interpolated literal, so each {name} is a substitution; the page's
        // CSS and JS both come from the Resource action and carry the same ?v= hash.
        return $"""
            <!DOCTYPE html>
            <html lang="en">
            <head>
              <meta charset="utf-8" />
              <meta http-equiv="X-UA-Compatible" content="IE=Edge" />
              <meta name="viewport" content="width=device-width, initial-scale=1" />
              <title>Language Master</title>
              <link href="{cmsStaticBase}/ClientResources/axiom/styles.css" rel="stylesheet" />
              <link rel="stylesheet" href="/optilanguagemaster/resources/{bundle}.css?v={_resourceVersion}" />
            </head>
            <body class="epi-workspace">
              <div class="epi-navigation epi-navigation-container epi-navigationContainer"
                   data-epi-antiforgery-form-field-name="__RequestVerificationToken"
                   data-epi-antiforgery-header-name="RequestVerificationToken"
                   data-epi-content-language="{culture.TwoLetterISOLanguageName}"
                   data-epi-current-culture="{culture.Name}"
                   data-epi-current-ui-culture="{uiCulture.TwoLetterISOLanguageName}"
                   data-epi-parent-product=""
                   data-epi-product-id="global_cms"
                   data-epi-shell-url="/Optimizely/Shell/"
                   id="epi-navigation-root"></div>
              <link href="{cmsStaticBase}/ClientResources/navigation/navigation.bundle.css" rel="stylesheet" />
              <script src="{cmsStaticBase}/ClientResources/navigation/navigation.bundle.js" type="module"></script>
              <div class="epi-pn-navigation--fixed-adjust">
                <div id="{rootId}"></div>
              </div>
              <script>window.__OLM_SHELL_NAV = true; window.__OLM_CMS_SHELL = '/Optimizely/CMS/';</script>
              <script src="/optilanguagemaster/resources/{bundle}.js?v={_resourceVersion}"></script>
            </body>
            </html>
            """;
    }
}
