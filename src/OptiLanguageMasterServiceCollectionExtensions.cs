/*
 * Builds the add-on's dependency-injection setup from an options object that the caller fills in
 * right away. It registers the CMS-facing readers, the two selection criteria and a translation
 * provider with its named HTTP client. The PostgreSQL-backed stores and the job processor are
 * registered unconditionally. It adds an "OlmAccess" authorization policy and exposes this
 * assembly's controllers, with enums in JSON read and written as their names.
 */
using System.Text.Json.Serialization;
using Hangfire;
using Hangfire.PostgreSql;
using Microsoft.Extensions.DependencyInjection;
using OptiLanguageMaster.Cms.ContentTree;
using OptiLanguageMaster.Cms.Interfaces;
using OptiLanguageMaster.Cms.Selection;
using OptiLanguageMaster.Core.Interfaces;
using OptiLanguageMaster.Infrastructure.Jobs;
using OptiLanguageMaster.Infrastructure.Providers;
using OptiLanguageMaster.Infrastructure.Stores;

namespace OptiLanguageMaster.Cms;

public static class OptiLanguageMasterServiceCollectionExtensions
{
    /// <summary>
    /// Registers the add-on inside a CMS site that already provides the content, content type,
    /// language branch, site definition and URL resolver services. The job and project stores and
    /// Hangfire are registered only when <see cref="OptiLanguageMasterOptions.SqlConnectionString"/> is set.
    /// </summary>
    public static IServiceCollection AddOptiLanguageMaster(this IServiceCollection services, Action<OptiLanguageMasterOptions> configure)
    {
        var options = new OptiLanguageMasterOptions();
        // The callback runs here, during registration, so the connection-string check below sees
        // the values as configured now; this same instance is then shared as a singleton.
        configure(options);
        services.AddSingleton(options);

        services.AddSingleton<IPropertyTranslatabilityFilter, CmsPropertyTranslatabilityFilter>();
        services.AddSingleton<IContentPropertyReader, CmsContentPropertyReader>();
        services.AddSingleton<ITranslationContentTreeService, CmsContentTreeService>();
        // Both criteria share one service type, so resolving IEnumerable<ISelectionCriterion>
        // gives both, in this order, while resolving a single ISelectionCriterion gives the last
        // one registered, TreeDepthCriterion.
        services.AddSingleton<ISelectionCriterion, RootNodeCriterion>();
        services.AddSingleton<ISelectionCriterion, TreeDepthCriterion>();

        // The client is named after the provider type, so asking IHttpClientFactory for that name
        // returns the client configured by this registration.
        services.AddHttpClient(nameof(MachineTranslationServiceProvider));
        services.AddSingleton<ITranslationProvider, MachineTranslationServiceProvider>();
        services.AddSingleton<IProviderCatalog, ProviderCatalog>();

        // These singletons are registered whatever the connection string is; each is constructed
        // only when first resolved.
        services.AddSingleton<OlmDatabase>();
        services.AddSingleton<ICredentialStore, PostgresCredentialStore>();
        services.AddSingleton<IRoutingRuleStore, PostgresRoutingRuleStore>();
        services.AddSingleton<ITranslationMemoryStore, PostgresTranslationMemoryStore>();
        services.AddTransient<TranslationJobProcessor>();

        if (!string.IsNullOrWhiteSpace(options.SqlConnectionString))
        {
            services.AddSingleton<ITranslationJobStore, PostgresTranslationJobStore>();
            services.AddSingleton<ITranslationProjectStore, PostgresTranslationProjectStore>();
            // The one-second QueuePollInterval makes the PostgreSQL storage check for newly queued
            // jobs every second.
            services.AddHangfire(hangfire => hangfire.UsePostgreSqlStorage(
                bootstrap => bootstrap.UseNpgsqlConnection(options.SqlConnectionString),
                new PostgreSqlStorageOptions { QueuePollInterval = TimeSpan.FromSeconds(1) }));
        }

        // When RequireRole is given several roles, membership in any one of them is enough; the
        // user must also be authenticated.
        services.AddAuthorization(authorization => authorization.AddPolicy("OlmAccess", policy => policy
            .RequireAuthenticatedUser()
            .RequireRole("CmsAdmins", "WebAdmins", "Administrators")));

        // Adding this assembly as an application part lets MVC discover its controllers and views
        // even though the host's entry assembly is a different one.
        services.AddControllersWithViews()
            .AddApplicationPart(typeof(OptiLanguageMasterServiceCollectionExtensions).Assembly)
            .AddJsonOptions(json => json.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter()));
        return services;
    }
}
