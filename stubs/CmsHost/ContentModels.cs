/*
 * The stand-in site's content types, as a CMS site would declare them. Values live in the
 * content's property collection; typed getters read them from there.
 */
using EPiServer.Core;
using OptiLanguageMaster.Core.Attributes;

namespace CmsHost;

public class StandardPage : PageData
{
    public string? Heading => Get<string>(nameof(Heading));
}

public class TeaserBlock : BlockData
{
    public string? Heading => Get<string>(nameof(Heading));

    /// <summary>Campaign code used by analytics; the same in every language.</summary>
    [NotTranslatable]
    public string? TrackingCode => Get<string>(nameof(TrackingCode));
}

public class QuoteBlock : BlockData
{
    public string? Quote => Get<string>(nameof(Quote));
}
