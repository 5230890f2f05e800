/*
 * Stand-in CMS site that loads the add-on as a CMS site would: the in-memory CMS services of
 * stubs/EPiServer seeded from content.json, a stand-in sign-in, the add-on's own registration,
 * a Hangfire server for its background jobs and the stand-in translation service.
 */
using CmsHost;
using EPiServer;
using EPiServer.DataAbstraction;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Hangfire;
using OptiLanguageMaster.Cms;

var builder = WebApplication.CreateBuilder(args);

var contentRepository = new InMemoryContentRepository();
var languageBranches = new InMemoryLanguageBranchRepository();
var sites = new InMemorySiteDefinitionRepository();
var contentTypes = new InMemoryContentTypeRepository();
ContentSeeder.Seed(Path.Combine(AppContext.BaseDirectory, "content.json"), contentRepository, languageBranches, sites, contentTypes);

builder.Services.AddSingleton<IContentRepository>(contentRepository);
builder.Services.AddSingleton<ILanguageBranchRepository>(languageBranches);
builder.Services.AddSingleton<ISiteDefinitionRepository>(sites);
builder.Services.AddSingleton<IContentTypeRepository>(contentTypes);
builder.Services.AddSingleton<IUrlResolver>(new InMemoryUrlResolver(contentRepository, sites));

builder.Services.AddAuthentication(StandInSignInHandler.Scheme)
    .AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, StandInSignInHandler>(StandInSignInHandler.Scheme, null);

builder.Services.AddOptiLanguageMaster(options => builder.Configuration.GetSection("OptiLanguageMaster").Bind(options));
if (!string.IsNullOrWhiteSpace(builder.Configuration["OptiLanguageMaster:SqlConnectionString"]))
    builder.Services.AddHangfireServer(server => server.SchedulePollingInterval = TimeSpan.FromSeconds(1));

var app = builder.Build();

app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.MapTranslationServiceStandIn();
app.MapGet("/", () => Results.Redirect("/EPiServer/optilanguagemaster/settings"));
app.MapGet("/signin", (string user, HttpResponse response) =>
{
    response.Cookies.Append("olm-user", user, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Lax });
    return Results.Redirect("/EPiServer/optilanguagemaster/settings");
});

app.Run();

public partial class Program;
