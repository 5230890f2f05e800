/*
 * Exercises the add-on's HTTP API end to end through the in-process test server, one test per
 * area: languages and sign-in, the content tree, credentials, routing rules, selection queries,
 * background jobs with translation memory and audit, projects, and the admin pages with their
 * embedded scripts. Most calls go through the admin client built once in the constructor. Send
 * posts a JSON body, asserts the expected status and parses any reply, while WaitForJob polls a
 * job until it ends. Because all tests share one database emptied only by the fixture, data
 * written by one test, such as deleted credentials or finished jobs, is still there for the tests
 * that run after it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace OptiLanguageMaster.Tests;

/// <summary>One test a job, through the stand-in host as a user calls it; run one after another on one database.</summary>
public sealed class ApiTests : IClassFixture<HostFixture>
{
    /// <summary>
    /// Relative route prefix joined to every path in GetJson and Send; the factory's client
    /// supplies the host.
    /// </summary>
    private const string Api = "api/optilanguagemaster/";
    private readonly HostFixture _host;
    /// <summary>
    /// Carries the X-Olm-User header set to admin, which the sign-in test shows is let through
    /// where anonymous and editor clients are refused.
    /// </summary>
    private readonly HttpClient _admin;

    public ApiTests(HostFixture host)
    {
        _host = host;
        _admin = host.Admin();
    }

    /// <summary>
    /// GetFromJsonAsync throws on a non-success status, so a failing GET surfaces as an exception
    /// rather than as an assertion.
    /// </summary>
    private async Task<JsonElement> GetJson(string url) => await _admin.GetFromJsonAsync<JsonElement>(Api + url);

    private async Task<JsonElement> Send(HttpMethod method, string url, object body, HttpStatusCode expected)
    {
        // A JSON body is attached even to DELETE and to routes without a payload; callers pass new
        // { } there.
        var response = await _admin.SendAsync(new HttpRequestMessage(method, Api + url) { Content = JsonContent.Create(body) });
        // The status is checked before the body is read, so a wrong status fails with both codes
        // in the message.
        Assert.Equal(expected, response.StatusCode);
        var text = await response.Content.ReadAsStringAsync();
        // An empty reply, as with 204 NoContent, yields default(JsonElement), whose ValueKind is
        // Undefined; callers read properties only where a body is expected.
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement;
    }

    private async Task<JsonElement> WaitForJob(string jobId)
    {
        // Up to 100 polls with 200 ms pauses, about 20 seconds plus request time; any status other
        // than Completed or Failed keeps polling.
        for (var i = 0; i < 100; i++)
        {
            var job = await GetJson("jobs/" + jobId);
            if (job.GetProperty("status").GetString() is "Completed" or "Failed")
                return job;
            await Task.Delay(200);
        }
        // Hitting the limit fails the test instead of letting it hang.
        throw new TimeoutException("Job did not finish.");
    }

    [Fact]
    public async Task Languages_NeedAnAdminSignIn()
    {
        // No user header gives 401, while the editor header gives 403, so sign-in and rights are
        // told apart.
        var anonymous = await _host.CreateClient().GetAsync(Api + "languages");
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        var editor = _host.CreateClient();
        editor.DefaultRequestHeaders.Add("X-Olm-User", "editor");
        Assert.Equal(HttpStatusCode.Forbidden, (await editor.GetAsync(Api + "languages")).StatusCode);

        // Assert.Equal on sequences also checks order, so languages must come back as en, de, sv.
        var codes = (await GetJson("languages")).EnumerateArray().Select(l => l.GetProperty("code").GetString());
        Assert.Equal(new[] { "en", "de", "sv" }, codes);
    }

    [Fact]
    public async Task Tree_ListsSitesPagesBlocksStatusAndUrls()
    {
        // The first site's start page is content 5, and the en page tree has a single root named
        // Start.
        Assert.Equal(5, (await GetJson("tree/sites"))[0].GetProperty("startPageId").GetInt32());
        var root = (await GetJson("tree/pages?sourceLanguage=en")).EnumerateArray().ToList();
        Assert.Equal("Start", Assert.Single(root).GetProperty("name").GetString());
        // Of page 7's two children, the first has children of its own and the second has none.
        var children = await GetJson("tree/pages/7/children?sourceLanguage=en");
        Assert.Equal(new[] { true, false }, children.EnumerateArray().Select(c => c.GetProperty("hasChildren").GetBoolean()));

        // Page 5 lists two shared blocks and then one inline block; the first block's TrackingCode
        // property is reported as not translatable.
        var blocks = (await GetJson("tree/pages/5/blocks?sourceLanguage=en")).EnumerateArray().ToList();
        Assert.Equal(new[] { "Block", "Block", "InlineBlock" }, blocks.Select(b => b.GetProperty("nodeType").GetString()));
        var tracking = blocks[0].GetProperty("properties").EnumerateArray().Single(p => p.GetProperty("name").GetString() == "TrackingCode");
        Assert.False(tracking.GetProperty("isTranslatable").GetBoolean());

        // In de, content 8 is translated and 9 is not; the de URL of 8 uses the localized segment.
        var status = await Send(HttpMethod.Post, "tree/translation-status", new { contentIds = new[] { 8, 9 }, targetLanguage = "de" }, HttpStatusCode.OK);
        Assert.Equal(new[] { true, false }, status.EnumerateArray().Select(s => s.GetProperty("isTranslated").GetBoolean()));
        Assert.Equal("http://localhost/de/products/produkt-a/", (await GetJson("tree/content/8/url?language=de")).GetProperty("url").GetString());
        // An empty sourceLanguage value is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await _admin.GetAsync(Api + "tree/pages?sourceLanguage=")).StatusCode);
    }

    [Fact]
    public async Task Credentials_KeepBlankSecrets_AndStoreTestOutcomes()
    {
        // The saved key is wrong, so the test that follows, which sends no values, fails.
        await Send(HttpMethod.Post, "credentials/mtservice", new { isEnabled = true, values = new Dictionary<string, string> { ["ApiKey"] = "wrong", ["Formality"] = "more" } }, HttpStatusCode.OK);
        var failed = await Send(HttpMethod.Post, "credentials/mtservice/test", new { values = new { } }, HttpStatusCode.OK);
        Assert.False(failed.GetProperty("success").GetBoolean());
        var provider = (await GetJson("credentials"))[0];
        // The failed test outcome is stored on the provider as validationFailed.
        Assert.True(provider.GetProperty("validationFailed").GetBoolean());
        Assert.Equal("more", provider.GetProperty("configValues").GetProperty("Formality").GetString());
        // Formality is echoed back, but the saved key appears nowhere in the provider JSON.
        Assert.DoesNotContain("wrong", provider.ToString());

        await Send(HttpMethod.Post, "credentials/mtservice/test", new { values = new { ApiKey = "local-dev-key" } }, HttpStatusCode.OK);
        // Blank values are saved for both keys; afterwards a test with no values still succeeds,
        // and configValues comes back empty.
        await Send(HttpMethod.Post, "credentials/mtservice", new { isEnabled = true, values = new { ApiKey = "", Formality = "" } }, HttpStatusCode.OK);
        var passed = await Send(HttpMethod.Post, "credentials/mtservice/test", new { values = new { } }, HttpStatusCode.OK);
        Assert.True(passed.GetProperty("success").GetBoolean());
        provider = (await GetJson("credentials"))[0];
        // A successful test sets lastValidated to a non-null value.
        Assert.NotEqual(JsonValueKind.Null, provider.GetProperty("lastValidated").ValueKind);
        Assert.Empty(provider.GetProperty("configValues").EnumerateObject());

        // DELETE answers 204; the provider is still listed but reports isConfigured false.
        await Send(HttpMethod.Delete, "credentials/mtservice", new { }, HttpStatusCode.NoContent);
        Assert.False((await GetJson("credentials"))[0].GetProperty("isConfigured").GetBoolean());
    }

    [Fact]
    public async Task RoutingRules_RejectUnknownProviders_AndKeepRequestOrder()
    {
        // A single unknown providerId rejects the whole PUT with 400.
        await Send(HttpMethod.Put, "routing-rules", new { rules = new[] { new { providerId = "nope", isEnabled = true } } }, HttpStatusCode.BadRequest);
        var rules = new object[]
        {
            new { label = "sv", targetLanguage = "sv", providerId = "mtservice", isEnabled = true },
            new { label = "any", sourceLanguage = " ", providerId = "MTSERVICE", isEnabled = false },
        };
        // The second rule has a whitespace source and an upper-case provider id, and it is still
        // accepted.
        await Send(HttpMethod.Put, "routing-rules", new { rules }, HttpStatusCode.OK);
        var saved = (await GetJson("routing-rules")).EnumerateArray().ToList();
        // The saved order follows the request, and each rule gets a non-empty Guid id.
        Assert.Equal(new[] { "sv", "any" }, saved.Select(r => r.GetProperty("label").GetString()));
        Assert.All(saved, r => Assert.NotEqual(Guid.Empty, r.GetProperty("id").GetGuid()));
        // The whitespace sourceLanguage comes back as null.
        Assert.Equal(JsonValueKind.Null, saved[1].GetProperty("sourceLanguage").ValueKind);
    }

    [Fact]
    public async Task Selection_RootNodeAndTreeDepth()
    {
        // Builds an en to sv query from the given criteria; previewOnly is passed through as
        // given.
        object Query(bool preview, params object[] criteria) => new { sourceLanguage = "en", targetLanguage = "sv", criteria, previewOnly = preview };
        var root = new { id = "root-node", parameters = new { rootContentId = 7 } };
        var all = await Send(HttpMethod.Post, "selection/query", Query(false, root), HttpStatusCode.OK);
        // The root-node criterion on content 7 yields 7, 8, 10, 9 in that order, and 8 is among
        // the ancestor page ids.
        Assert.Equal(new[] { 7, 8, 10, 9 }, all.GetProperty("contentIds").EnumerateArray().Select(e => e.GetInt32()));
        Assert.Contains(8, all.GetProperty("ancestorPageIds").EnumerateArray().Select(e => e.GetInt32()));

        // Adding tree-depth with maxDepth 1 drops one of those four, so the preview count is 3.
        var shallow = await Send(HttpMethod.Post, "selection/query",
            Query(true, root, new { id = "tree-depth", parameters = new { maxDepth = 1 } }), HttpStatusCode.OK);
        Assert.Equal(3, shallow.GetProperty("count").GetInt32());
        // A query with no targetLanguage and empty criteria is rejected with 400.
        await Send(HttpMethod.Post, "selection/query", new { sourceLanguage = "en", criteria = Array.Empty<object>() }, HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task Jobs_TranslateInTheBackground_ThenUseTheMemory()
    {
        // The credentials test deletes the provider, so a working key is saved here first.
        await HostFixture.SaveCredentialsAsync(_admin);
        var request = new { sourceLanguage = "en", targetLanguage = "sv", items = new[] { new { contentId = 9, translateName = true }, new { contentId = 10, translateName = false } } };
        // Submit answers 202 with a jobId, and the test then waits for the job to end.
        var first = await WaitForJob((await Send(HttpMethod.Post, "jobs", request, HttpStatusCode.Accepted)).GetProperty("jobId").GetString()!);
        // Both items are translated; completedItems does not include cached ones, as the third run
        // shows.
        Assert.Equal(2, first.GetProperty("completedItems").GetInt32());
        var status = await Send(HttpMethod.Post, "tree/translation-status", new { contentIds = new[] { 9, 10 }, targetLanguage = "sv" }, HttpStatusCode.OK);
        Assert.All(status.EnumerateArray(), s => Assert.True(s.GetProperty("isTranslated").GetBoolean()));
        // The translated name of content 9 shows up in the sv tree as the first child of 7.
        Assert.Equal("[sv] Product B", (await GetJson("tree/pages/7/children?sourceLanguage=sv"))[0].GetProperty("name").GetString());

        // The same request again is served wholly from translation memory, so cachedItems is 2.
        var second = await WaitForJob((await Send(HttpMethod.Post, "jobs", request, HttpStatusCode.Accepted)).GetProperty("jobId").GetString()!);
        Assert.Equal(2, second.GetProperty("cachedItems").GetInt32());
        var secondId = second.GetProperty("jobId").GetString();
        // Dropping the cache entry of item 9 in the second job leaves only item 10 with one, as
        // the detail shows in item order 9, 10.
        await Send(HttpMethod.Post, $"audit/jobs/{secondId}/items/9/invalidate-cache", new { }, HttpStatusCode.NoContent);
        var detail = await GetJson("audit/jobs/" + secondId);
        Assert.Equal(new[] { false, true }, detail.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("hasCacheEntry").GetBoolean()));
        // The third run translates 9 anew and takes 10 from the cache: one completed and one
        // cached.
        var third = await WaitForJob((await Send(HttpMethod.Post, "jobs", request, HttpStatusCode.Accepted)).GetProperty("jobId").GetString()!);
        Assert.Equal((1, 1), (third.GetProperty("completedItems").GetInt32(), third.GetProperty("cachedItems").GetInt32()));

        // Target EN equals source en ignoring case and is rejected; an unknown per-item providerId
        // is rejected too.
        await Send(HttpMethod.Post, "jobs", new { sourceLanguage = "en", targetLanguage = "EN", items = request.items }, HttpStatusCode.BadRequest);
        await Send(HttpMethod.Post, "jobs", new { sourceLanguage = "en", targetLanguage = "sv", items = new[] { new { contentId = 9, providerId = "other" } } }, HttpStatusCode.BadRequest);

        // The three sv jobs on pages of 2: page 2 holds only the third job, and there is no next
        // page.
        var page = await GetJson("audit/jobs?targetLanguage=sv&pageSize=2&page=2");
        Assert.Equal((3, 1, false), (page.GetProperty("totalCount").GetInt32(), page.GetProperty("items").GetArrayLength(), page.GetProperty("hasNextPage").GetBoolean()));
        Assert.Equal(0, (await GetJson("audit/jobs?targetLanguage=de")).GetProperty("totalCount").GetInt32());
        // Out-of-range paging is corrected: page 0 becomes 1 and pageSize 250 becomes 20.
        var corrected = await GetJson("audit/jobs?page=0&pageSize=250");
        Assert.Equal((1, 20), (corrected.GetProperty("page").GetInt32(), corrected.GetProperty("pageSize").GetInt32()));
        // Deleting the audit jobs answers 204 and leaves a total of 0.
        await Send(HttpMethod.Delete, "audit/jobs", new { }, HttpStatusCode.NoContent);
        Assert.Equal(0, (await GetJson("audit/jobs")).GetProperty("totalCount").GetInt32());
    }

    [Fact]
    public async Task Projects_CreateEditRunAndLock()
    {
        await HostFixture.SaveCredentialsAsync(_admin);
        // One item from en to the given target, to be saved in the published state.
        object Item(int id, string target) => new { contentId = id, sourceLanguage = "en", targetLanguage = target, publishState = "Published" };
        // A blank project name is rejected with 400.
        await Send(HttpMethod.Post, "projects", new { name = " ", items = new[] { Item(6, "de") } }, HttpStatusCode.BadRequest);
        // Two items with different targets give two language pairs; creation answers 201.
        var created = await Send(HttpMethod.Post, "projects", new { name = "Spring", items = new[] { Item(6, "de"), Item(21, "sv") } }, HttpStatusCode.Created);
        var id = created.GetProperty("id").GetString();
        Assert.Equal((2, 2), (created.GetProperty("itemCount").GetInt32(), created.GetProperty("languagePairs").GetArrayLength()));

        await Send(HttpMethod.Post, $"projects/{id}/items", new { items = new[] { Item(2, "sv") } }, HttpStatusCode.OK);
        var detail = await GetJson("projects/" + id);
        var items = detail.GetProperty("items").EnumerateArray().ToList();
        // The items are typed page, local block, page; the first has Start as its first ancestor
        // and resolves to provider mtservice.
        Assert.Equal(new[] { "page", "local block", "page" }, items.Select(i => i.GetProperty("contentTypeName").GetString()));
        Assert.Equal("Start", items[0].GetProperty("ancestorPath")[0].GetString());
        Assert.Equal("mtservice", items[0].GetProperty("resolvedProviderId").GetString());
        // Removal goes by the project item id, not by the content id.
        await Send(HttpMethod.Delete, $"projects/{id}/items/{items[2].GetProperty("id").GetString()}", new { }, HttpStatusCode.OK);

        // Of contents 21 and 99, only 21 is in a project, with target sv; 99 is left out of the
        // reply.
        var membership = await Send(HttpMethod.Post, $"projects/{id}/membership", new { contentIds = new[] { 21, 99 } }, HttpStatusCode.OK);
        Assert.Equal("sv", Assert.Single(membership.EnumerateArray()).GetProperty("languagePairs")[0].GetProperty("target").GetString());

        // Run returns the ids of the started jobs; once each has completed, the project reads
        // Completed.
        var run = await Send(HttpMethod.Post, $"projects/{id}/run", new { }, HttpStatusCode.OK);
        foreach (var jobId in run.GetProperty("jobIds").EnumerateArray())
            Assert.Equal("Completed", (await WaitForJob(jobId.GetString()!)).GetProperty("status").GetString());
        Assert.Equal("Completed", (await GetJson("projects/" + id)).GetProperty("status").GetString());
        // A completed project can be neither run again nor deleted; both answer 409.
        await Send(HttpMethod.Post, $"projects/{id}/run", new { }, HttpStatusCode.Conflict);
        await Send(HttpMethod.Delete, $"projects/{id}", new { }, HttpStatusCode.Conflict);

        var single = await Send(HttpMethod.Post, "projects", new { name = "Solo", items = new[] { Item(9, "de") } }, HttpStatusCode.Created);
        var soloItem = (await GetJson("projects/" + single.GetProperty("id").GetString())).GetProperty("items")[0].GetProperty("id").GetString();
        // Removing the only item of a project deletes the project, reported as projectDeleted.
        var removed = await Send(HttpMethod.Delete, $"projects/{single.GetProperty("id").GetString()}/items/{soloItem}", new { }, HttpStatusCode.OK);
        Assert.True(removed.GetProperty("projectDeleted").GetBoolean());
    }

    [Fact]
    public async Task AdminPages_LoadTheirEmbeddedBundles()
    {
        // Each admin page must contain the root element id that its bundle refers to.
        foreach (var (page, root) in new[] { ("", "olm-settings-root"), ("translation", "olm-translation-root"), ("projects", "olm-projects-root") })
            Assert.Contains($"id=\"{root}\"", await _admin.GetStringAsync("EPiServer/optilanguagemaster/" + page));
        // Resources are fetched without sign-in; settings.js is served with an immutable
        // Cache-Control, while an unknown name or the same name with .txt gives 404.
        var anonymous = _host.CreateClient();
        var script = await anonymous.GetAsync("optilanguagemaster/resources/settings.js");
        Assert.Contains("olm-settings-root", await script.Content.ReadAsStringAsync());
        Assert.Contains("immutable", script.Headers.CacheControl!.ToString());
        Assert.Equal(HttpStatusCode.NotFound, (await anonymous.GetAsync("optilanguagemaster/resources/missing.js")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await anonymous.GetAsync("optilanguagemaster/resources/settings.txt")).StatusCode);
    }
}
