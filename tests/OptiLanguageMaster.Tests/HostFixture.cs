/*
 * Runs the add-on's host in process against a local PostgreSQL database and hands out clients for
 * the API tests. The constructor drops the add-on tables before the host starts. ConfigureWebHost
 * sends the machine translation HTTP client to the test server itself, so provider calls stay in
 * process.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace OptiLanguageMaster.Tests;

/// <summary>The stand-in CMS host with the add-on, on the PostgreSQL database that .ci/run prepares, emptied first.</summary>
public sealed class HostFixture : WebApplicationFactory<Program>
{
    public const string ConnectionString = "Host=127.0.0.1;Port=5432;Database=olm;Username=postgres;Password=postgres";

    /// <summary>
    /// xUnit shares one instance per test class, so tables are dropped once per class and not
    /// between tests.
    /// </summary>
    public HostFixture()
    {
        using var connection = new NpgsqlConnection(ConnectionString);
        connection.Open();
        using var command = new NpgsqlCommand(
            "DROP TABLE IF EXISTS olm_project_items, olm_projects, olm_job_items, olm_jobs, olm_translation_memory, olm_routing_rules, olm_credentials", connection);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Requests made with the named client go through Server.CreateHandler to the in-memory server.
    /// </summary>
    protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder) =>
        builder.ConfigureTestServices(services => services.AddHttpClient("MachineTranslationServiceProvider")
            .ConfigurePrimaryHttpMessageHandler(() => Server.CreateHandler()));

    public HttpClient Admin()
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Add("X-Olm-User", "admin");
        return client;
    }

    /// <summary>
    /// Enables mtservice with the given key; EnsureSuccessStatusCode throws if the save fails.
    /// </summary>
    public static async Task SaveCredentialsAsync(HttpClient client, string apiKey = "local-dev-key") =>
        (await client.PostAsJsonAsync("api/optilanguagemaster/credentials/mtservice", new { isEnabled = true, values = new { ApiKey = apiKey } }))
            .EnsureSuccessStatusCode();
}
