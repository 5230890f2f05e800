/*
 * Holds the content-side models: identifiers, property metadata, the units read for translation,
 * the nodes of the selection tree and the criteria of a selection query. ContentProperty is the
 * unit the job processor works with: its Name keys the translations dictionary, the hash and the
 * write-back, its Value is the text sent to the provider, and its ContentType decides whether the
 * provider is told the text is HTML.
 */
using OptiLanguageMaster.Core.Enums;

namespace OptiLanguageMaster.Core.Models;

/// <summary>
/// As a record it has value equality, so it serves as a dictionary key in translation-status
/// lookups.
/// </summary>
public sealed record ContentIdentifier(int Id, int WorkId = 0, string? ProviderName = null);

public sealed class ContentPropertyInfo
{
    public string Name { get; init; } = "";
    public string TypeName { get; init; } = "";
    public bool IsSystemProperty { get; init; }
}

/// <summary>One translatable unit of a content item.</summary>
public sealed class ContentProperty
{
    public string Name { get; init; } = "";
    public string Value { get; init; } = "";
    /// <summary>
    /// Html makes the processor send the segment with IsHtml set; the enum name, Text or Html, is
    /// also part of the source hash.
    /// </summary>
    public SegmentContentType ContentType { get; init; }
}

public sealed class TranslationPropertyDescriptor
{
    public string Name { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string TypeName { get; init; } = "";
    public bool IsTranslatable { get; init; }
    public string? CurrentValuePreview { get; init; }
}

public sealed class TranslationTreeNode
{
    /// <summary>
    /// The default identifier has Id 0, so an unset node never holds a null identifier.
    /// </summary>
    public ContentIdentifier Identifier { get; init; } = new(0);
    public Guid ContentGuid { get; init; }
    public string Name { get; init; } = "";
    public string ContentTypeName { get; init; } = "";
    public ContentNodeType NodeType { get; init; }
    public bool IsSharedBlock { get; init; }
    public int SharedBlockUsageCount { get; init; }
    public BlockSource BlockSource { get; init; }
    public bool IsAlreadyTranslated { get; init; }
    public bool HasChildren { get; init; }
    public IReadOnlyList<TranslationPropertyDescriptor> Properties { get; init; } = Array.Empty<TranslationPropertyDescriptor>();
}

public sealed class SelectionQuery
{
    public string SourceLanguage { get; init; } = "";
    public string TargetLanguage { get; init; } = "";
    public List<SelectionCriterionParameters> Criteria { get; init; } = new();
    public bool PreviewOnly { get; init; }
}

/// <summary>One criterion of a query: its id and its own JSON parameters.</summary>
public sealed class SelectionCriterionParameters
{
    public string Id { get; init; } = "";
    /// <summary>
    /// An unset JsonElement has ValueKind Undefined, so read its kind before its contents.
    /// </summary>
    public System.Text.Json.JsonElement Parameters { get; init; }
}
