/*
 * Creates a uniquely named database through an admin data source on the server string, and hands
 * out that server's connection string with only the database replaced. DisposeAsync opens a fresh
 * admin source to drop the database, so tests must dispose the instance.
 */
using Npgsql;

namespace EvraNix.Ide.Tests;

/// <summary>
/// A fresh database on the PostgreSQL server named by the environment variable PostgreSQL (set it with
/// <c>export PostgreSQL="$(bash .ci/start-postgres)"</c>), dropped on dispose.
/// </summary>
public sealed class TestDatabase : IAsyncDisposable
{
    private readonly string _server;
    private readonly string _name;

    private TestDatabase(string server, string name)
    {
        _server = server;
        _name = name;
        ConnectionString = new NpgsqlConnectionStringBuilder(server) { Database = name }.ConnectionString;
    }

    public string ConnectionString { get; }

    public static async Task<TestDatabase> CreateAsync()
    {
        var server = Environment.GetEnvironmentVariable("PostgreSQL")
            ?? throw new InvalidOperationException("Set PostgreSQL: export PostgreSQL=\"$(bash .ci/start-postgres)\"");
        // The "N" guid format yields hex digits only, so the name can be placed unquoted into the
        // SQL text.
        var name = "evranix_test_" + Guid.NewGuid().ToString("N");
        await using var admin = NpgsqlDataSource.Create(server);
        await admin.CreateCommand($"CREATE DATABASE {name}").ExecuteNonQueryAsync();
        return new TestDatabase(server, name);
    }

    public async ValueTask DisposeAsync()
    {
        await using var admin = NpgsqlDataSource.Create(_server);
        // FORCE ends sessions still open on the database, and IF EXISTS keeps a repeated dispose
        // from failing.
        await admin.CreateCommand($"DROP DATABASE IF EXISTS {_name} WITH (FORCE)").ExecuteNonQueryAsync();
    }
}
