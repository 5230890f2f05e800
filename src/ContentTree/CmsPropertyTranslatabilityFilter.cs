/*
 * Decides whether a single property should be offered for translation. It checks, in order, the
 * caller's system flag, a fixed list of property names, a name prefix, a fixed list of property
 * type names and a type-name prefix. The first match returns false, and a property that passes
 * every check is treated as translatable text. `CmsContentTreeService.BuildPropertyDescriptors`
 * supplies the name, type name and system flag for each property it describes.
 */
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Core.Models;
using OptiLanguageMaster.Core.Enums;

namespace OptiLanguageMaster.Cms.ContentTree;

/// <summary>
/// Epi aware translatability decisions. Pure rules, no admin UI logic. The default
/// rules are intentionally conservative:
///
/// <list type="bullet">
///   <item>System properties (PageName handled separately, PageURLSegment, PageLink, ...) are excluded.</item>
///   <item>Property types that carry non-text data (ContentArea, ContentReference,
///     PageReference, Url, Boolean, Number, DateTime) are excluded automatically.</item>
///   <item>Property block instances (PropertyBlock&lt;T&gt; or the concrete
///     types generated at design time) are excluded because their
///     child properties live in a separate tree node.</item>
/// </list>
///
/// Consumer sites that want to exclude a specific text property (for example a slug
/// field that must stay language neutral) can either pre-filter the descriptors they
/// submit onto the job or wrap this class.
/// </summary>
public sealed class CmsPropertyTranslatabilityFilter : IPropertyTranslatabilityFilter
{
    /// <summary>
    /// Compared case-insensitively against `ContentPropertyInfo.TypeName`, which the content tree
    /// service fills with the runtime class name of the property.
    /// </summary>
    private static readonly HashSet<string> NonTranslatableTypeNames = new(StringComparer.OrdinalIgnoreCase)
    {
        // EPiServer.Core built-ins
        "PropertyContentArea",
        "PropertyContentReference",
        "PropertyContentReferenceList",
        "PropertyPageReference",
        "PropertyUrl",
        "PropertyBoolean",
        "PropertyNumber",
        "PropertyFloatNumber",
        "PropertyDate",
        "PropertyCategory",
        "PropertyFrame",
        "PropertySortOrder",
        "PropertyVersionStatus",
        "PropertyIntegerList",
        "PropertyDoubleList",
        "PropertyDateList",
        "PropertyStringDictionary",
    };

    /// <summary>
    /// Names are matched exactly, ignoring case. The `icid_` prefix is handled separately below, so
    /// names that only start with it are caught there.
    /// </summary>
    private static readonly HashSet<string> SystemPropertyNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "PageName",
        "PageURLSegment",
        "PageLink",
        "PageParentLink",
        "PageCreated",
        "PageChanged",
        "PageSaved",
        "PagePublished",
        "PageDeleted",
        "PageWorkStatus",
        "PageLanguageBranch",
        "PageMasterLanguageBranch",
        "PageStartPublish",
        "PageStopPublish",
        "PagePendingPublish",
        "PageShortcutLink",
        "PageShortcutType",
        "PageRoutingOrder",
        "PageVisibleInMenu",
        "PageSiteID",
        "icid_",
    };

    public bool IsTranslatable(ContentPropertyInfo property)
    {
        // The content tree service sets this flag for metadata properties and for those marked
        // `NotTranslatable`.
        if (property.IsSystemProperty)
            return false;

        // Epi stores its own page-level meta under well-known names. None of them hold
        // translatable text, so we exclude them independently of the IsMetaData flag
        // so that the admin UI doesn't surface "PageName" as a translatable field.
        if (SystemPropertyNames.Contains(property.Name))
            return false;

        // Catches every property whose name begins with this prefix in any letter case, not only
        // the exact name in the set.
        if (property.Name.StartsWith("icid_", StringComparison.OrdinalIgnoreCase))
            return false;

        if (NonTranslatableTypeNames.Contains(property.TypeName))
            return false;

        // Rejects any type name beginning with PropertyBlock, including generic and generated
        // variants that a fixed list could not enumerate.
        if (property.TypeName.StartsWith("PropertyBlock", StringComparison.OrdinalIgnoreCase))
            return false;

        // Anything not excluded above, including unknown custom property types, is treated as
        // translatable.
        return true;
    }
}
