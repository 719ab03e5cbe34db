/*
 * The "postgres" adapter: opens a PostgreSQL connection to the credential's target (port 5432 by
 * default) with the saved username and secret, runs params.query (in params.database when given)
 * and returns the rows as JSON.
 */
using Npgsql;

namespace Cynevan.Clerk.Standard.Secrets
{
    public sealed class PostgreSqlSecretAdapter : ISecretAdapter
    {
        public string Name => "postgres";

        public SecretAdapterResult Execute(SecretExecutionContext context)
        {
            var target = SecretTarget.Parse(context.Target, 5432);
            if (target == null) return SecretAdapterHelpers.Refuse("BAD_TARGET", "bad target");
            var query = SecretAdapterHelpers.Param(context, "query");
            if (string.IsNullOrWhiteSpace(query)) return SecretAdapterHelpers.Refuse("BAD_REQUEST", "missing query");
            var builder = new NpgsqlConnectionStringBuilder
            {
                Host = target.Host,
                Port = target.Port,
                Username = context.Username ?? "",
                Password = context.Secret ?? "",
                Database = SecretAdapterHelpers.Param(context, "database", null),
                Timeout = 15,
                CommandTimeout = SecretAdapterHelpers.IntParam(context, "timeoutSeconds", 60),
            };
            using var connection = new NpgsqlConnection(builder.ConnectionString);
            connection.Open();
            using var command = new NpgsqlCommand(query, connection);
            using var reader = command.ExecuteReader();
            return new SecretAdapterResult { Ok = true, StdOut = SecretAdapterHelpers.RowsToJson(reader) };
        }
    }
}
