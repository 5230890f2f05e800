/*
 * Fills the stand-in CMS repositories from content.json: language branches, one site, content
 * types and content items. An item listed again with another language becomes a language version
 * of the first, which is its master.
 */
using System.Collections;
using System.Globalization;
using System.Text.Json;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.SpecializedProperties;
using EPiServer.Web;

namespace CmsHost;

public static class ContentSeeder
{
    private static readonly Type[] ContentTypes = { typeof(StandardPage), typeof(TeaserBlock), typeof(QuoteBlock) };

    public static void Seed(string path, InMemoryContentRepository content, InMemoryLanguageBranchRepository languages,
        InMemorySiteDefinitionRepository sites, InMemoryContentTypeRepository types)
    {
        using var document = JsonDocument.Parse(File.ReadAllText(path));
        var root = document.RootElement;

        foreach (var code in root.GetProperty("languages").EnumerateArray())
            languages.Add(new LanguageBranch(CultureInfo.GetCultureInfo(code.GetString()!), true));
        foreach (var type in ContentTypes)
            types.Add(new ContentType { Name = type.Name, ModelType = type });

        var site = root.GetProperty("site");
        sites.Add(new SiteDefinition
        {
            Id = new Guid("5e7e0000-0000-0000-0000-000000000001"),
            Name = site.GetProperty("name").GetString()!,
            StartPage = new ContentReference(site.GetProperty("startPage").GetInt32()),
        });

        var masters = new Dictionary<int, ContentData>();
        foreach (var item in root.GetProperty("content").EnumerateArray())
        {
            var id = item.GetProperty("id").GetInt32();
            var data = Create(item.GetProperty("type").GetString()!, item.TryGetProperty("properties", out var p) ? p : default);
            var language = CultureInfo.GetCultureInfo(item.GetProperty("language").GetString()!);
            // The seeder chooses each id itself, and the in-memory Save keeps it; in the CMS, ids
            // are assigned when new content is first saved.
            data.ContentLink = new ContentReference(id);
            data.ContentGuid = new Guid($"00000000-0000-0000-0000-{id:D12}");
            data.Name = item.GetProperty("name").GetString()!;
            data.Language = language;
            if (masters.TryGetValue(id, out var master))
            {
                data.ParentLink = master.ParentLink;
                data.MasterLanguage = master.MasterLanguage;
            }
            else
            {
                data.ParentLink = new ContentReference(item.GetProperty("parent").GetInt32());
                data.MasterLanguage = language;
                masters[id] = data;
            }
            if (data is PageData page && item.TryGetProperty("segment", out var segment))
                page.URLSegment = segment.GetString()!;
            content.Save(data, SaveAction.Publish);
        }
    }

    private static ContentData Create(string typeName, JsonElement properties)
    {
        var data = (ContentData)Activator.CreateInstance(ContentTypes.Single(t => t.Name == typeName))!;
        if (properties.ValueKind != JsonValueKind.Array)
            return data;
        foreach (var property in properties.EnumerateArray())
        {
            var value = property.GetProperty("value");
            PropertyData created = property.GetProperty("type").GetString() switch
            {
                "String" => new PropertyString { Value = value.GetString() },
                "LongString" => new PropertyLongString { Value = value.GetString() },
                "XhtmlString" => new PropertyXhtmlString { Value = value.GetString() },
                "Number" => new PropertyNumber { Value = value.GetInt32() },
                "Boolean" => new PropertyBoolean { Value = value.GetBoolean(), IsLanguageSpecific = false },
                "CheckBoxList" => new PropertyCheckBoxList { Value = new ArrayList(value.EnumerateArray().Select(v => v.GetString()).ToList()) },
                "ContentArea" => new PropertyContentArea { Value = ToContentArea(value) },
                "Block" => new PropertyBlock { Value = Create(property.GetProperty("blockType").GetString()!, value) },
                var other => throw new InvalidDataException($"Unknown property type '{other}'."),
            };
            created.Name = property.GetProperty("name").GetString()!;
            data.Property.Add(created);
        }
        return data;
    }

    private static ContentArea ToContentArea(JsonElement ids)
    {
        var area = new ContentArea();
        foreach (var id in ids.EnumerateArray())
            area.Items.Add(new ContentAreaItem { ContentLink = new ContentReference(id.GetInt32()) });
        return area;
    }
}
