/*
 * Stand-in for the CMS rich-text property type; a string assigned to it becomes an XhtmlString.
 */
using EPiServer.Core;

namespace EPiServer.SpecializedProperties;

public class PropertyXhtmlString : PropertyData
{
    private object? _value;

    public override object? Value
    {
        get => _value;
        set => _value = value is string html ? new XhtmlString(html) : value;
    }
}
