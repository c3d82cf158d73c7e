// Stand-in for SQL Server: EF6 provider services registered for the invariant name "Npgsql". The model keeps SQL
// Server's manifest (token 2008); each command is the one that EF's SQL Server provider generates, rewritten for
// PostgreSQL and run through Npgsql. Only the rewrites that the site's queries need are made.

namespace Stubs
{
    using System;
    using System.Data;
    using System.Data.Common;
    using System.Data.Entity.Core.Common;
    using System.Data.Entity.Core.Common.CommandTrees;
    using System.Data.Entity.Infrastructure;
    using System.Data.Entity.Infrastructure.DependencyResolution;
    using System.Data.Entity.SqlServer;
    using System.Data.SqlClient;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using Npgsql;

    public sealed class SqlServerOnPostgres : DbProviderServices
    {
        public static readonly SqlServerOnPostgres Instance = new SqlServerOnPostgres();

        private SqlServerOnPostgres()
        {
            AddDependencyResolver(new ExecutionStrategyResolver<BufferingExecutionStrategy>("Npgsql", null, () => new BufferingExecutionStrategy()));
        }

        // SQL Server lets a query run while another one's reader is open (MARS); PostgreSQL does not. A strategy that
        // says it retries makes EF read each result whole before it hands it on, which frees the connection.
        private sealed class BufferingExecutionStrategy : IDbExecutionStrategy
        {
            public bool RetriesOnFailure
            {
                get { return true; }
            }

            public void Execute(Action operation)
            {
                operation();
            }

            public TResult Execute<TResult>(Func<TResult> operation)
            {
                return operation();
            }

            public Task ExecuteAsync(Func<Task> operation, CancellationToken cancellationToken)
            {
                return operation();
            }

            public Task<TResult> ExecuteAsync<TResult>(Func<Task<TResult>> operation, CancellationToken cancellationToken)
            {
                return operation();
            }
        }

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            return "2008";
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return SqlProviderServices.Instance.GetProviderManifest(manifestToken);
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            var sqlServer = SqlProviderServices.Instance.CreateCommandDefinition(providerManifest, commandTree).CreateCommand();
            var parameters = sqlServer.Parameters.Cast<SqlParameter>().ToList();
            var text = sqlServer.CommandType == CommandType.StoredProcedure
                ? "SELECT * FROM " + sqlServer.CommandText + "(" + string.Join(", ", parameters.Select(p => "@" + p.ParameterName.TrimStart('@'))) + ")"
                : sqlServer.CommandText;
            var command = new NpgsqlCommand(Rewrite(text));
            foreach (var p in parameters)
            {
                command.Parameters.Add(new NpgsqlParameter { ParameterName = p.ParameterName, DbType = p.DbType, Direction = p.Direction, IsNullable = p.IsNullable, Value = p.Value });
            }
            return CreateCommandDefinition(command);
        }

        public static string Rewrite(string sql)
        {
            sql = Regex.Replace(sql, @"\[([^\]]*)\]", "\"$1\"");
            sql = Regex.Replace(sql, @"\bN'", "'");
            sql = Regex.Replace(sql, @"^INSERT """, "INSERT INTO \"");
            // INSERT ... SELECT the identity WHERE @@ROWCOUNT > 0 AND key = scope_identity()  ->  INSERT ... RETURNING key
            sql = Regex.Replace(sql, @"\s*SELECT\s+(.*?)\s+FROM\s+\S+(\s+AS\s+\S+)?\s+WHERE\s+@@ROWCOUNT > 0 AND .*?scope_identity\(\)", " RETURNING $1", RegexOptions.Singleline);
            // SELECT TOP (n) ...  ->  SELECT ... LIMIT n, at the end of the same SELECT
            for (var top = Regex.Match(sql, @"SELECT TOP \((\d+)\)\s*"); top.Success; top = Regex.Match(sql, @"SELECT TOP \((\d+)\)\s*"))
            {
                var end = EndOfScope(sql, top.Index + top.Length);
                sql = sql.Substring(0, top.Index) + "SELECT " + sql.Substring(top.Index + top.Length, end - top.Index - top.Length)
                    + " LIMIT " + top.Groups[1].Value + sql.Substring(end);
            }
            return sql;
        }

        // Where the parenthesis that holds position 'from' closes, or the end of the text.
        private static int EndOfScope(string sql, int from)
        {
            var depth = 0;
            for (var i = from; i < sql.Length; i++)
            {
                if (sql[i] == '(')
                {
                    depth++;
                }
                else if (sql[i] == ')' && depth-- == 0)
                {
                    return i;
                }
            }
            return sql.Length;
        }
    }
}
