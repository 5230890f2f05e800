/*
 * Stand-in for the CMS content model: content references, language selectors, content data with a
 * property collection, pages, blocks, content areas and XHTML strings with block fragments. It
 * holds only the members the add-on and the stand-in host call; it is not the CMS itself.
 */
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;

namespace EPiServer.Core;

public class ContentReference : IEquatable<ContentReference>
{
    public static readonly ContentReference EmptyReference = new(0);
    public static ContentReference RootPage { get; set; } = new(1);
    public static ContentReference WasteBasket { get; set; } = new(2);

    public ContentReference(int id) : this(id, 0) { }
    public ContentReference(int id, int workId) { ID = id; WorkID = workId; }

    public int ID { get; }
    public int WorkID { get; }

    public static bool IsNullOrEmpty(ContentReference? reference) => reference is null || reference.ID <= 0;

    public bool Equals(ContentReference? other) => other is not null && other.ID == ID && other.WorkID == WorkID;
    public override bool Equals(object? obj) => Equals(obj as ContentReference);
    public override int GetHashCode() => HashCode.Combine(ID, WorkID);
    public override string ToString() => WorkID == 0 ? ID.ToString() : $"{ID}_{WorkID}";
    public static bool operator ==(ContentReference? a, ContentReference? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ContentReference? a, ContentReference? b) => !(a == b);
}

/// <summary>A named language, or null for the content's master language.</summary>
public sealed class LanguageSelector
{
    public LanguageSelector(string languageBranch) => LanguageBranch = languageBranch;
    private LanguageSelector() { }

    public string? LanguageBranch { get; }

    public static LanguageSelector AutoDetect() => new();
}

public enum VersionStatus { CheckedIn, Published }

public abstract class PropertyData
{
    public string Name { get; set; } = "";
    public virtual object? Value { get; set; }
    public bool IsMetaData { get; set; }
    public bool IsLanguageSpecific { get; set; } = true;
}

public class PropertyString : PropertyData { }
public class PropertyLongString : PropertyData { }
public class PropertyNumber : PropertyData { }
public class PropertyBoolean : PropertyData { }

public class PropertyContentArea : PropertyData { }

/// <summary>A block held inside a page's property; its value is the block's content data.</summary>
public class PropertyBlock : PropertyData { }

/// <summary>The selected items of a checkbox list, as an ArrayList of strings.</summary>
public class PropertyCheckBoxList : PropertyData { }

public class PropertyDataCollection : IEnumerable<PropertyData>
{
    private readonly List<PropertyData> _items = new();

    public PropertyData? this[string name] => _items.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    public void Add(PropertyData property) => _items.Add(property);

    public IEnumerator<PropertyData> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public interface IContentData
{
    PropertyDataCollection Property { get; }
}

public interface IContent : IContentData
{
    ContentReference ContentLink { get; set; }
    ContentReference ParentLink { get; set; }
    Guid ContentGuid { get; set; }
    string Name { get; set; }
}

public interface ILocalizable
{
    CultureInfo Language { get; set; }
    CultureInfo MasterLanguage { get; set; }
}

/// <summary>Base of pages and blocks; typed subclasses read their values from Property.</summary>
public abstract class ContentData : IContent, ILocalizable
{
    public PropertyDataCollection Property { get; private set; } = new();
    public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
    public ContentReference ParentLink { get; set; } = ContentReference.EmptyReference;
    public Guid ContentGuid { get; set; }
    public string Name { get; set; } = "";
    public CultureInfo Language { get; set; } = CultureInfo.InvariantCulture;
    public CultureInfo MasterLanguage { get; set; } = CultureInfo.InvariantCulture;
    public VersionStatus Status { get; set; }

    protected T? Get<T>(string name) => Property[name]?.Value is T value ? value : default;

    /// <summary>A copy whose property values can be changed without touching the stored version.</summary>
    public ContentData CreateWritableClone()
    {
        var clone = (ContentData)MemberwiseClone();
        clone.Property = new PropertyDataCollection();
        foreach (var property in Property)
        {
            var copy = (PropertyData)Activator.CreateInstance(property.GetType())!;
            copy.Name = property.Name;
            copy.IsMetaData = property.IsMetaData;
            copy.IsLanguageSpecific = property.IsLanguageSpecific;
            copy.Value = property.Value;
            clone.Property.Add(copy);
        }
        return clone;
    }
}

public class PageData : ContentData
{
    public string URLSegment { get; set; } = "";
}

public class BlockData : ContentData { }

public class ContentAreaItem
{
    public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
}

public class ContentArea
{
    public IList<ContentAreaItem> Items { get; } = new List<ContentAreaItem>();

    public override string ToString() => string.Join(",", Items.Select(i => i.ContentLink.ID));
}

public class ContentFragment
{
    public ContentFragment(ContentReference contentLink) => ContentLink = contentLink;

    public ContentReference ContentLink { get; }
}

/// <summary>Rich text; an element &lt;block id="N" /&gt; embeds block N as a content fragment.</summary>
public partial class XhtmlString
{
    private readonly string _html;

    public XhtmlString(string html)
    {
        _html = html;
        Fragments = BlockElement().Matches(html)
            .Select(m => new ContentFragment(new ContentReference(int.Parse(m.Groups[1].Value))))
            .ToList();
    }

    public IList<ContentFragment> Fragments { get; }

    public override string ToString() => _html;

    [GeneratedRegex("<block\\s+id=\"(\\d+)\"\\s*/?>")]
    private static partial Regex BlockElement();
}

public static class ContentDataExtensions
{
    /// <summary>There are no runtime proxies here, so the original type is the runtime type.</summary>
    public static Type GetOriginalType(this IContentData content) => content.GetType();
}
