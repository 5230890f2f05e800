/*
 * Stand-in for the CMS repository services, kept in memory: content with one version per language,
 * content types, language branches, site definitions and a URL resolver built from URL segments.
 * Only the members the add-on and the stand-in host call are here; it is not the CMS itself.
 */
using System.Collections.Concurrent;
using System.Globalization;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Web;
using EPiServer.Web.Routing;

namespace EPiServer
{
    public interface IContentRepository
    {
        bool TryGet<T>(ContentReference contentLink, LanguageSelector selector, out T content) where T : IContentData;
        IEnumerable<T> GetChildren<T>(ContentReference contentLink, LanguageSelector selector) where T : IContentData;
        IEnumerable<IContent> GetAncestors(ContentReference contentLink);
        T CreateLanguageBranch<T>(ContentReference contentLink, CultureInfo language) where T : IContentData;
        ContentReference Save(IContent content, SaveAction action);
    }

    public sealed class InMemoryContentRepository : IContentRepository
    {
        // Content id → language name → stored version; the first version saved is the master.
        private readonly ConcurrentDictionary<int, ConcurrentDictionary<string, ContentData>> _versions = new();
        private readonly List<int> _order = new();

        public bool TryGet<T>(ContentReference contentLink, LanguageSelector selector, out T content) where T : IContentData
        {
            content = default!;
            if (contentLink is null || !_versions.TryGetValue(contentLink.ID, out var byLanguage)) return false;
            var master = byLanguage.Values.First(v => v.Language.Equals(v.MasterLanguage));
            // AutoDetect always yields the master version here, whereas in the CMS it takes the
            // language from the current request context.
            var version = selector.LanguageBranch is null ? master : byLanguage.GetValueOrDefault(selector.LanguageBranch.ToLowerInvariant());
            if (version is not T typed) return false;
            // The stored object itself is handed out, so changes to it change the store; the CMS
            // returns read-only instances that must be cloned with CreateWritableClone before they
            // can be edited.
            content = typed;
            return true;
        }

        public IEnumerable<T> GetChildren<T>(ContentReference contentLink, LanguageSelector selector) where T : IContentData
        {
            lock (_order)
            {
                return _order
                    .Select(id => TryGet<T>(new ContentReference(id), selector, out var child) ? child : default)
                    .Where(child => child is IContent c && c.ParentLink.ID == contentLink.ID)
                    .Cast<T>()
                    .ToList();
            }
        }

        public IEnumerable<IContent> GetAncestors(ContentReference contentLink)
        {
            var ancestors = new List<IContent>();
            var current = contentLink;
            while (TryGet<IContent>(current, LanguageSelector.AutoDetect(), out var content) && !ContentReference.IsNullOrEmpty(content.ParentLink))
            {
                if (!TryGet<IContent>(content.ParentLink, LanguageSelector.AutoDetect(), out var parent)) break;
                ancestors.Add(parent);
                current = parent.ContentLink;
            }
            return ancestors;
        }

        public T CreateLanguageBranch<T>(ContentReference contentLink, CultureInfo language) where T : IContentData
        {
            if (!TryGet<ContentData>(contentLink, LanguageSelector.AutoDetect(), out var master))
                throw new ArgumentException($"Content {contentLink} does not exist.");
            var branch = master.CreateWritableClone();
            branch.Language = language;
            return (T)(IContentData)branch;
        }

        public ContentReference Save(IContent content, SaveAction action)
        {
            var data = (ContentData)content;
            data.Status = action == SaveAction.Publish ? VersionStatus.Published : VersionStatus.CheckedIn;
            var byLanguage = _versions.GetOrAdd(data.ContentLink.ID, id =>
            {
                lock (_order) _order.Add(id);
                return new ConcurrentDictionary<string, ContentData>();
            });
            // Saving replaces any stored version for that language and returns the caller's link
            // unchanged; the CMS keeps earlier versions and returns a reference to the saved
            // version, including its WorkID.
            byLanguage[data.Language.Name.ToLowerInvariant()] = data;
            return data.ContentLink;
        }
    }
}

namespace EPiServer.DataAccess
{
    public enum SaveAction { CheckIn, Publish }
}

namespace EPiServer.DataAbstraction
{
    public sealed class LanguageBranch
    {
        public LanguageBranch(CultureInfo culture, bool enabled) { Culture = culture; Enabled = enabled; }

        public CultureInfo Culture { get; }
        public bool Enabled { get; }
    }

    public interface ILanguageBranchRepository
    {
        IList<LanguageBranch> ListAll();
    }

    public sealed class InMemoryLanguageBranchRepository : ILanguageBranchRepository
    {
        private readonly List<LanguageBranch> _branches = new();

        public void Add(LanguageBranch branch) => _branches.Add(branch);
        public IList<LanguageBranch> ListAll() => _branches.ToList();
    }

    public sealed class ContentType
    {
        public string Name { get; set; } = "";
        public Type? ModelType { get; set; }
    }

    public interface IContentTypeRepository
    {
        ContentType? Load(Type modelType);
    }

    public sealed class InMemoryContentTypeRepository : IContentTypeRepository
    {
        private readonly List<ContentType> _types = new();

        public void Add(ContentType type) => _types.Add(type);
        public ContentType? Load(Type modelType) => _types.FirstOrDefault(t => t.ModelType == modelType);
    }
}

namespace EPiServer.Web
{
    public sealed class SiteDefinition
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = "";
        public ContentReference StartPage { get; set; } = ContentReference.EmptyReference;
    }

    public interface ISiteDefinitionRepository
    {
        IEnumerable<SiteDefinition> List();
    }

    public sealed class InMemorySiteDefinitionRepository : ISiteDefinitionRepository
    {
        private readonly List<SiteDefinition> _sites = new();

        public void Add(SiteDefinition site) => _sites.Add(site);
        public IEnumerable<SiteDefinition> List() => _sites.ToList();
    }
}

namespace EPiServer.Web.Routing
{
    public interface IUrlResolver
    {
        string? GetUrl(ContentReference contentLink);
        string? GetUrl(ContentReference contentLink, string language);
    }

    /// <summary>
    /// Builds "/{language}/{segment}/.../" from the URL segments of a page and its page ancestors
    /// below the site's start page; content that is not a page has no URL.
    /// </summary>
    public sealed class InMemoryUrlResolver : IUrlResolver
    {
        private readonly IContentRepository _repository;
        private readonly ISiteDefinitionRepository _sites;

        public InMemoryUrlResolver(IContentRepository repository, ISiteDefinitionRepository sites)
        {
            _repository = repository;
            _sites = sites;
        }

        public string? GetUrl(ContentReference contentLink) => Resolve(contentLink, LanguageSelector.AutoDetect());

        public string? GetUrl(ContentReference contentLink, string language) => Resolve(contentLink, new LanguageSelector(language));

        private string? Resolve(ContentReference contentLink, LanguageSelector selector)
        {
            if (!_repository.TryGet<PageData>(contentLink, selector, out var page)) return null;
            var startPages = _sites.List().Select(s => s.StartPage.ID).ToHashSet();
            var segments = new List<string>();
            for (var current = page; current is not null && !startPages.Contains(current.ContentLink.ID) && current.ContentLink != ContentReference.RootPage;)
            {
                segments.Insert(0, current.URLSegment);
                current = _repository.TryGet<PageData>(current.ParentLink, selector, out var parent)
                    || _repository.TryGet(current.ParentLink, LanguageSelector.AutoDetect(), out parent) ? parent : null;
            }
            return "/" + string.Join("", new[] { page.Language.Name }.Concat(segments).Select(s => s + "/"));
        }
    }
}
