/*
 * Unit tests without HTTP for the property translatability filter, the content property reader on
 * an in-memory repository, the routing rule evaluator and the early checks in the jobs and
 * projects controllers. ReadAsync builds one published page with a nested block and varied
 * property types and asks the reader for translatable units, so both reader tests share that data.
 * The controller test passes null dependencies, so the expected status codes show what the
 * controllers do before using any of them.
 */
using System.Collections;
using System.Globalization;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.SpecializedProperties;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using OptiLanguageMaster.Cms.Controllers;
using OptiLanguageMaster.Cms.ContentTree;
using OptiLanguageMaster.Cms.Dtos;
using OptiLanguageMaster.Core.Enums;
using OptiLanguageMaster.Core.Models;
using OptiLanguageMaster.Core.Services;

namespace OptiLanguageMaster.Tests;

/// <summary>The rules the jobs rest on: translatability, property reading, routing and request validation.</summary>
public sealed class RulesTests
{
    /// <summary>
    /// Concrete subclasses so that pages, blocks and a list-valued property can be created here.
    /// </summary>
    private sealed class Page : PageData { }
    private sealed class Block : BlockData { }
    private sealed class PropertyStringList : PropertyData { }

    private static readonly CmsPropertyTranslatabilityFilter Filter = new();

    /// <summary>
    /// Ordinary and unknown data types pass; a system property, the lower-case name pageurlsegment,
    /// the ICID_ prefix, a lower-case content area type and a generic block type are each excluded.
    /// </summary>
    [Theory]
    [InlineData("Heading", "PropertyString", false, true)]
    [InlineData("CustomThing", "PropertyMyWidget", false, true)]
    [InlineData("Heading", "PropertyString", true, false)]
    [InlineData("pageurlsegment", "PropertyString", false, false)]
    [InlineData("ICID_campaign", "PropertyString", false, false)]
    [InlineData("Body", "propertycontentarea", false, false)]
    [InlineData("Hero", "PropertyBlock`1", false, false)]
    public void Filter_ExcludesSystemNamesPrefixesAndDataTypes(string name, string typeName, bool system, bool expected) =>
        Assert.Equal(expected, Filter.IsTranslatable(new ContentPropertyInfo { Name = name, TypeName = typeName, IsSystemProperty = system }));

    /// <summary>
    /// For PropertyXhtmlString, its Value setter turns the string into an XhtmlString.
    /// </summary>
    private static PropertyData Prop(PropertyData property, string name, object? value)
    {
        property.Name = name;
        property.Value = value;
        return property;
    }

    /// <summary>
    /// Both header flags follow includeHeader; the page is saved as content 40, the id read back at
    /// the end.
    /// </summary>
    private static async Task<IReadOnlyList<ContentProperty>> ReadAsync(bool includeHeader = false, string language = "en")
    {
        var hero = new Block();
        hero.Property.Add(Prop(new PropertyXhtmlString(), "Body", "<p>Hero</p>"));
        hero.Property.Add(Prop(new PropertyLongString(), "Note", "<b>x</b>"));
        hero.Property.Add(Prop(new PropertyBlock(), "Nested", new Block()));
        var page = new Page { ContentLink = new ContentReference(40), Name = "Home", URLSegment = "home", Language = CultureInfo.GetCultureInfo("en") };
        // The master language equals the page language, so en is the page's own version.
        page.MasterLanguage = page.Language;
        page.Property.Add(Prop(new PropertyXhtmlString(), "MainBody", "plain words"));
        page.Property.Add(Prop(new PropertyLongString(), "Summary", "a < b"));
        page.Property.Add(Prop(new PropertyLongString(), "Teaser", "<em>hi</em>"));
        // Empty entries are skipped, but the rest keep their original index, as in Colors[0] and
        // Colors[2].
        page.Property.Add(Prop(new PropertyCheckBoxList(), "Colors", new ArrayList { "Red", "", "Blue" }));
        page.Property.Add(Prop(new PropertyStringList(), "Tags", new[] { "", "one", "two" }));
        page.Property.Add(Prop(new PropertyBlock(), "Hero", hero));
        // Count, the metadata Meta, the non-language-specific Shared and the empty Nested block
        // give no units in the expected result.
        page.Property.Add(Prop(new PropertyNumber(), "Count", 3));
        page.Property.Add(Prop(new PropertyString { IsMetaData = true }, "Meta", "x"));
        page.Property.Add(Prop(new PropertyString { IsLanguageSpecific = false }, "Shared", "x"));
        var repository = new InMemoryContentRepository();
        repository.Save(page, SaveAction.Publish);
        return await new CmsContentPropertyReader(repository, Filter).GetTranslatablePropertiesAsync(40, language, includeHeader, includeHeader);
    }

    [Fact]
    public async Task Reader_SplitsListsFlattensBlocksAndDetectsHtml()
    {
        // Block properties are flattened as Hero.Body; a long string holding a tag, like Note,
        // counts as Html, while Summary's "a < b" stays Text.
        var units = (await ReadAsync()).ToDictionary(p => p.Name, p => p.ContentType);
        Assert.Equal(new Dictionary<string, SegmentContentType>
        {
            ["MainBody"] = SegmentContentType.Html,
            ["Summary"] = SegmentContentType.Text,
            ["Teaser"] = SegmentContentType.Html,
            ["Colors[0]"] = SegmentContentType.Text,
            ["Colors[2]"] = SegmentContentType.Text,
            ["Tags[1]"] = SegmentContentType.Text,
            ["Tags[2]"] = SegmentContentType.Text,
            ["Hero.Body"] = SegmentContentType.Html,
            ["Hero.Note"] = SegmentContentType.Html,
        }, units);
    }

    [Fact]
    public async Task Reader_AppendsNameAndSlug_AndReadsNothingInAMissingLanguage()
    {
        // With the header flags set, PageName and PageURLSegment are the last two units.
        Assert.Equal(new[] { "PageName", "PageURLSegment" }, (await ReadAsync(includeHeader: true)).TakeLast(2).Select(p => p.Name));
        // The page has no fi version, so nothing is read.
        Assert.Empty(await ReadAsync(language: "fi"));
    }

    [Fact]
    public void Routing_TakesTheFirstEnabledMatchingRule_ElseAnEnabledProvider()
    {
        // Order decides, not list position: order 0 matches sv ignoring case, but its provider off
        // is not enabled and order 1 is disabled, so en to sv resolves to b.
        var rules = new List<TranslationRoutingRule>
        {
            new() { Order = 2, TargetLanguage = "sv", ProviderId = "b", IsEnabled = true },
            new() { Order = 0, TargetLanguage = "SV", ProviderId = "off", IsEnabled = true },
            new() { Order = 1, SourceLanguage = "en", TargetLanguage = "sv", ProviderId = "c", IsEnabled = false },
            new() { Order = 3, SourceLanguage = "de", ProviderId = "c", IsEnabled = true },
        };
        var enabled = new HashSet<string>(new[] { "b", "c" }, StringComparer.OrdinalIgnoreCase);
        Assert.Equal("b", RoutingRuleEvaluator.Resolve(rules, enabled, "en", "sv"));
        // For de to fr, only order 3, with source de and no target, matches, giving c.
        Assert.Equal("c", RoutingRuleEvaluator.Resolve(rules, enabled, "de", "fr"));
        // For en to fr, no rule matches, and the result falls back to an enabled provider, b here.
        Assert.Equal("b", RoutingRuleEvaluator.Resolve(rules, enabled, "en", "fr"));
        // With no enabled providers, nothing resolves.
        Assert.Null(RoutingRuleEvaluator.Resolve(rules, new HashSet<string>(), "en", "sv"));
    }

    [Fact]
    public async Task Submit_ValidatesBeforeAnswering503WithoutAJobStore()
    {
        var controller = new JobsController(null!, null!, null!);
        async Task<int?> Status(string source, string target, int items) =>
            ((await controller.Submit(new SubmitJobRequest
            {
                SourceLanguage = source,
                TargetLanguage = target,
                Items = Enumerable.Range(1, items).Select(i => new SubmitJobItem { ContentId = i }).ToList(),
            }, default)) as IStatusCodeActionResult)?.StatusCode;

        // An empty source, a target equal to the source ignoring case, and zero items each give
        // 400; valid input gives 503.
        Assert.Equal(400, await Status("", "sv", 1));
        Assert.Equal(400, await Status("en", "EN", 1));
        Assert.Equal(400, await Status("en", "sv", 0));
        Assert.Equal(503, await Status("en", "sv", 1));
        var projects = new ProjectsController(null!, null!, null!, new OptiLanguageMaster.Infrastructure.Options.OptiLanguageMasterOptions());
        // An empty request gets 503, not the 400 a blank name gets over HTTP, so Create checks its
        // dependency before validating.
        Assert.Equal(503, ((await projects.Create(new CreateProjectRequest(), default)) as IStatusCodeActionResult)?.StatusCode);
    }
}
