/*
 * Wraps Npgsql for every store: it opens connections, runs commands with named parameters and maps
 * reader rows through caller-supplied functions. The first connection opened runs the embedded
 * schema script before it is returned. Later connections skip that step. ExecuteAsync and
 * QueryAsync each use their own short-lived connection. ExecuteBatchAsync groups several commands
 * in one transaction. Static helpers read nullable columns and mark times as UTC for timestamptz
 * parameters.
 */
using Npgsql;

namespace OptiLanguageMaster.Infrastructure.Stores;

/// <summary>
/// Opens connections to the add-on's PostgreSQL database and creates its tables from the embedded
/// schema.sql the first time. Every value reaches the SQL as a parameter.
/// </summary>
public sealed class OlmDatabase
{
    /// <summary>
    /// A single-slot semaphore, so only one caller runs the schema script at a time.
    /// </summary>
    private static readonly SemaphoreSlim SchemaLock = new(1, 1);
    private readonly string _connectionString;
    private bool _schemaReady;

    public OlmDatabase(OptiLanguageMasterOptions options) => _connectionString = options.SqlConnectionString;

    public async Task<NpgsqlConnection> OpenAsync(CancellationToken ct)
    {
        var connection = new NpgsqlConnection(_connectionString);
        await connection.OpenAsync(ct);
        // The check outside the lock avoids waiting once the schema is ready; the check inside
        // stops a caller that waited from running the script a second time.
        if (!_schemaReady)
        {
            await SchemaLock.WaitAsync(ct);
            try
            {
                if (!_schemaReady)
                {
                    using var reader = new StreamReader(typeof(OlmDatabase).Assembly.GetManifestResourceStream("OptiLanguageMaster.schema.sql")!);
                    await using var command = new NpgsqlCommand(await reader.ReadToEndAsync(ct), connection);
                    await command.ExecuteNonQueryAsync(ct);
                    // The flag is set only after the script succeeds, so a failing script is tried
                    // again on the next open.
                    _schemaReady = true;
                }
            }
            finally
            {
                SchemaLock.Release();
            }
        }
        // The caller owns the returned open connection and must dispose it.
        return connection;
    }

    public async Task<int> ExecuteAsync(string sql, CancellationToken ct, params (string Name, object? Value)[] parameters)
    {
        await using var connection = await OpenAsync(ct);
        await using var command = CreateCommand(connection, sql, parameters);
        return await command.ExecuteNonQueryAsync(ct);
    }

    public async Task<List<T>> QueryAsync<T>(string sql, Func<NpgsqlDataReader, T> map, CancellationToken ct, params (string Name, object? Value)[] parameters)
    {
        await using var connection = await OpenAsync(ct);
        await using var command = CreateCommand(connection, sql, parameters);
        await using var reader = await command.ExecuteReaderAsync(ct);
        var result = new List<T>();
        while (await reader.ReadAsync(ct))
            result.Add(map(reader));
        return result;
    }

    /// <summary>Runs the commands in one transaction, each with its own parameters.</summary>
    public async Task ExecuteBatchAsync(IEnumerable<(string Sql, (string Name, object? Value)[] Parameters)> commands, CancellationToken ct)
    {
        await using var connection = await OpenAsync(ct);
        // If any command throws, CommitAsync is never reached, and disposing the uncommitted
        // transaction rolls back every command that came before.
        await using var transaction = await connection.BeginTransactionAsync(ct);
        foreach (var (sql, parameters) in commands)
        {
            await using var command = CreateCommand(connection, sql, parameters);
            command.Transaction = transaction;
            await command.ExecuteNonQueryAsync(ct);
        }
        await transaction.CommitAsync(ct);
    }

    private static NpgsqlCommand CreateCommand(NpgsqlConnection connection, string sql, (string Name, object? Value)[] parameters)
    {
        var command = new NpgsqlCommand(sql, connection);
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    public static T? Nullable<T>(NpgsqlDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? default : reader.GetFieldValue<T>(ordinal);

    public static DateTime? Time(NpgsqlDataReader reader, int ordinal) =>
        reader.IsDBNull(ordinal) ? null : reader.GetDateTime(ordinal);

    /// <summary>timestamptz takes UTC; a time without a kind is read as UTC.</summary>
    public static DateTime? Utc(DateTime? value) => value is null ? null
        : value.Value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(value.Value, DateTimeKind.Utc) : value.Value.ToUniversalTime();
}
