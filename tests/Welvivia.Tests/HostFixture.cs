using System.Collections.Generic;
using System.Threading.Tasks;
using Npgsql;
using Unibase.Platform.Data;
using Unibase.Platform.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Welvivia.Tests
{
    /// <summary>Loads the plug-in as the host does; tests run one at a time on the database that stubs/db started.</summary>
    public static class Host
    {
        public static void Start() => PluginHost.Start();

        /// <summary>Runs SQL that sets up a test's rows; returns the first column of the first row.</summary>
        public static object Sql(string sql, params (string Name, object Value)[] parameters)
        {
            Start();
            using var conn = new NpgsqlConnection(RequestTransaction.ConnectionString);
            conn.Open();
            using var cmd = new NpgsqlCommand(sql, conn);
            foreach (var p in parameters)
                cmd.Parameters.AddWithValue(p.Name, p.Value);
            return cmd.ExecuteScalar();
        }

        public static Task<object> Call(string method, string body = null, params (string Name, string Value)[] parameters)
        {
            Start();
            var args = new Dictionary<string, string>();
            foreach (var p in parameters)
                args[p.Name] = p.Value;
            return PluginHost.CallAsync(method, args, body);
        }
    }
}
