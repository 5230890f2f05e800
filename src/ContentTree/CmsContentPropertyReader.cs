/*
 * Collects the translatable text of one content item in a chosen source language as a flat list of
 * named units. The item is loaded in that language, and each language-specific, non-metadata
 * property is routed by its runtime type name. Block properties are flattened one level into
 * dotted names. Checkbox lists and string sequences split into indexed units. Remaining values
 * become one Text or Html unit after the translatability filter approves them. Page name and URL
 * segment can be appended as synthetic units at the end.
 */
using System.Collections;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using OptiLanguageMaster.Core.Enums;
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;

namespace OptiLanguageMaster.Cms.ContentTree;

/// <summary>
/// Reads translatable properties from Optimizely CMS using IContentRepository.
/// Uses language-specific loading so that editors can see current values per language.
/// Iterates all properties dynamically — no hardcoded property names.
/// </summary>
public sealed class CmsContentPropertyReader : IContentPropertyReader
{
    private readonly IContentRepository _contentRepository;
    private readonly IPropertyTranslatabilityFilter _filter;

    public CmsContentPropertyReader(
        IContentRepository contentRepository,
        IPropertyTranslatabilityFilter filter)
    {
        _contentRepository = contentRepository;
        _filter = filter;
    }

    public Task<IReadOnlyList<ContentProperty>> GetTranslatablePropertiesAsync(
        int contentId,
        string sourceLanguage,
        bool includeName = false,
        bool includeSlug = false,
        CancellationToken ct = default)
    {
        // The reference is built from the id alone; the language selector decides which language
        // version TryGet loads.
        var contentRef = new ContentReference(contentId);
        var languageSelector = new LanguageSelector(sourceLanguage);

        // Content that cannot be loaded in that language yields an empty list rather than an
        // exception.
        if (!_contentRepository.TryGet<IContent>(contentRef, languageSelector, out var content))
            return Task.FromResult<IReadOnlyList<ContentProperty>>(
                Array.Empty<ContentProperty>());

        var properties = new List<ContentProperty>();

        foreach (var prop in content.Property)
        {
            // Properties that are not language-specific hold one value for all languages, so only
            // language-specific, non-metadata ones are candidates.
            if (!prop.IsLanguageSpecific || prop.IsMetaData)
                continue;

            var typeName = prop.GetType().Name;

            // Flatten block properties — recurse 1 level into block content data
            if (typeName.StartsWith("PropertyBlock", StringComparison.OrdinalIgnoreCase))
            {
                // Block properties are matched by type-name prefix before the translatability
                // filter runs, so the filter only ever sees their inner properties; a block whose
                // value is not IContentData contributes nothing.
                if (prop.Value is IContentData blockData)
                    FlattenBlockProperties(prop.Name, blockData, properties);
                continue;
            }

            var propInfo = new ContentPropertyInfo
            {
                Name = prop.Name,
                TypeName = typeName,
                IsSystemProperty = prop.IsMetaData
            };

            // The filter judges each property from its name and runtime type name.
            if (!_filter.IsTranslatable(propInfo))
                continue;

            // Multi-value string properties (e.g. CheckBoxList built-in extension)
            // Emit each selected item as a separate translatable unit: Name[0], Name[1]…
            if (typeName.Equals("PropertyCheckBoxList", StringComparison.OrdinalIgnoreCase)
                && prop.Value is ArrayList checkBoxItems)
            {
                // itemIndex advances for blank items too, so suffixes keep each item's list
                // position: items ["Red", "", "Blue"] in Color yield Color[0] and Color[2].
                var itemIndex = 0;
                foreach (var item in checkBoxItems)
                {
                    var itemValue = item?.ToString();
                    if (!string.IsNullOrWhiteSpace(itemValue))
                    {
                        properties.Add(new ContentProperty
                        {
                            Name = $"{prop.Name}[{itemIndex}]",
                            Value = itemValue,
                            ContentType = SegmentContentType.Text
                        });
                    }
                    itemIndex++;
                }
                continue;
            }

            // Multi-value string properties (IEnumerable<string>)
            // Emit each selected item as a separate translatable unit: Name[0], Name[1]…
            if (prop.Value is IEnumerable<string> stringItems)
            {
                // A plain string is IEnumerable<char>, not IEnumerable<string>, so single strings
                // skip this branch; indexing keeps positions just as in the checkbox branch.
                var itemIndex = 0;
                foreach (var item in stringItems)
                {
                    if (!string.IsNullOrWhiteSpace(item))
                    {
                        properties.Add(new ContentProperty
                        {
                            Name = $"{prop.Name}[{itemIndex}]",
                            Value = item,
                            ContentType = SegmentContentType.Text
                        });
                    }
                    itemIndex++;
                }
                continue;
            }

            // Every other value is converted with ToString; null, empty or whitespace results are
            // skipped.
            var value = prop.Value?.ToString();
            if (string.IsNullOrWhiteSpace(value))
                continue;

            // && binds tighter than ||, so PropertyXhtmlString is always Html, while
            // PropertyLongString is Html only if it contains both '<' and '>'. For example, a long
            // string "a < b" stays Text.
            var isRichText = typeName.Equals("PropertyXhtmlString", StringComparison.OrdinalIgnoreCase)
                             || typeName.Equals("PropertyLongString", StringComparison.OrdinalIgnoreCase)
                             && (value.Contains('<') && value.Contains('>'));

            properties.Add(new ContentProperty
            {
                Name = prop.Name,
                Value = value,
                ContentType = isRichText ? SegmentContentType.Html : SegmentContentType.Text
            });
        }

        // Add header fields as synthetic virtual properties
        if (includeName && !string.IsNullOrWhiteSpace(content.Name))
        {
            // Header fields are appended after all real properties under the fixed names PageName
            // and PageURLSegment; the URL segment is only read when the content is PageData.
            properties.Add(new ContentProperty
            {
                Name = "PageName",
                Value = content.Name,
                ContentType = SegmentContentType.Text
            });
        }

        if (includeSlug && content is PageData pageData && !string.IsNullOrWhiteSpace(pageData.URLSegment))
        {
            properties.Add(new ContentProperty
            {
                Name = "PageURLSegment",
                Value = pageData.URLSegment,
                ContentType = SegmentContentType.Text
            });
        }

        // All work is synchronous; the list is handed back in an already completed task.
        return Task.FromResult<IReadOnlyList<ContentProperty>>(properties);
    }

    /// <summary>
    /// Flattens the properties of a block into "BlockPropName.InnerPropName" entries.
    /// Nested block properties are skipped.
    /// </summary>
    private void FlattenBlockProperties(
        string blockPropName,
        IContentData blockData,
        List<ContentProperty> properties)
    {
        // Applies the caller's language-specific, metadata and filter checks to one level only:
        // inner block properties are skipped, so a block nested in a block yields no entries.
        foreach (var innerProp in blockData.Property)
        {
            if (!innerProp.IsLanguageSpecific || innerProp.IsMetaData)
                continue;

            var innerTypeName = innerProp.GetType().Name;

            if (innerTypeName.StartsWith("PropertyBlock", StringComparison.OrdinalIgnoreCase))
                continue;

            var innerInfo = new ContentPropertyInfo
            {
                Name = innerProp.Name,
                TypeName = innerTypeName,
                IsSystemProperty = innerProp.IsMetaData
            };

            if (!_filter.IsTranslatable(innerInfo))
                continue;

            // Inner values take only the single-value path, with no per-item splitting of
            // multi-value properties.
            var innerValue = innerProp.Value?.ToString();
            if (string.IsNullOrWhiteSpace(innerValue))
                continue;

            // As at the top level, PropertyXhtmlString is always Html, while PropertyLongString is
            // Html only if it contains both '<' and '>'; every other inner type is emitted as Text.
            var isRichText = innerTypeName.Equals("PropertyXhtmlString", StringComparison.OrdinalIgnoreCase)
                             || innerTypeName.Equals("PropertyLongString", StringComparison.OrdinalIgnoreCase)
                             && (innerValue.Contains('<') && innerValue.Contains('>'));

            // Outer and inner names are joined with a dot: a block property Hero with an inner
            // Heading gives Hero.Heading.
            properties.Add(new ContentProperty
            {
                Name = blockPropName + "." + innerProp.Name,
                Value = innerValue,
                ContentType = isRichText ? SegmentContentType.Html : SegmentContentType.Text
            });
        }
    }
}
