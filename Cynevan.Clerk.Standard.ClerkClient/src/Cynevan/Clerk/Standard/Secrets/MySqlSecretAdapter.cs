/*
 * The "mysql" adapter: opens a MySQL connection to the credential's target (port 3306 by default)
 * with the saved username and secret, runs params.query (in params.database when given) and
 * returns the rows as JSON.
 */
using MySqlConnector;

namespace Cynevan.Clerk.Standard.Secrets
{
    public sealed class MySqlSecretAdapter : ISecretAdapter
    {
        public string Name => "mysql";

        public SecretAdapterResult Execute(SecretExecutionContext context)
        {
            var target = SecretTarget.Parse(context.Target, 3306);
            if (target == null) return SecretAdapterHelpers.Refuse("BAD_TARGET", "bad target");
            var query = SecretAdapterHelpers.Param(context, "query");
            if (string.IsNullOrWhiteSpace(query)) return SecretAdapterHelpers.Refuse("BAD_REQUEST", "missing query");
            var builder = new MySqlConnectionStringBuilder
            {
                Server = target.Host,
                Port = (uint)target.Port,
                UserID = context.Username ?? "",
                Password = context.Secret ?? "",
                Database = SecretAdapterHelpers.Param(context, "database"),
                ConnectionTimeout = 15,
                DefaultCommandTimeout = (uint)SecretAdapterHelpers.IntParam(context, "timeoutSeconds", 60),
            };
            using var connection = new MySqlConnection(builder.ConnectionString);
            connection.Open();
            using var command = new MySqlCommand(query, connection);
            using var reader = command.ExecuteReader();
            return new SecretAdapterResult { Ok = true, StdOut = SecretAdapterHelpers.RowsToJson(reader) };
        }
    }
}
