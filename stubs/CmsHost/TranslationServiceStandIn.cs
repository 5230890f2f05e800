/*
 * Stand-in for the outside machine-translation service, served by this host under /mt-service.
 * It accepts only the key in TranslationService:ApiKey and "translates" by marking every text
 * node with the target language, e.g. "<p>Hi</p>" to sv gives "<p>[sv] Hi</p>". Not a real translator.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CmsHost;

public static partial class TranslationServiceStandIn
{
    public static void MapTranslationServiceStandIn(this WebApplication app)
    {
        var group = app.MapGroup("/mt-service/v1");
        group.MapPost("/validate", (HttpRequest request, IConfiguration config) =>
            KeyAccepted(request, config) ? Results.Ok(new { valid = true }) : Results.Unauthorized());
        group.MapPost("/translate", (HttpRequest request, IConfiguration config, TranslateRequest body) =>
        {
            if (!KeyAccepted(request, config))
                return Results.Unauthorized();
            var marker = $"[{body.TargetLanguage}] ";
            return Results.Ok(new
            {
                translations = body.Texts.Select(t => t.IsHtml
                    ? TextNode().Replace(t.Text, m => m.Groups[1].Value + marker + m.Groups[2].Value)
                    : marker + t.Text),
            });
        });
    }

    private static bool KeyAccepted(HttpRequest request, IConfiguration config) =>
        request.Headers.Authorization.ToString() == "ApiKey " + config["TranslationService:ApiKey"];

    /// <summary>A run of text outside tags that holds something besides white space.</summary>
    [GeneratedRegex(@"(?<=^|>)(\s*)([^<>]*[^<>\s][^<>]*)")]
    private static partial Regex TextNode();

    public sealed record TranslateRequest(string SourceLanguage, string TargetLanguage, string? Formality, List<TextItem> Texts);

    public sealed record TextItem(string Text, bool IsHtml);
}
