// Stand-in for the host platform's manager base (Unibase.Platform.Managers): runs the plug-in's SQL
// through Npgsql on the request's connection and maps rows to Infos by column name.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Npgsql;
using NpgsqlTypes;
using Unibase.Core.Helpers;
using Unibase.Data;
using Unibase.Data.Enums;
using Unibase.Data.Sql;
using Unibase.Platform.Data;

namespace Unibase.Platform.Managers
{
    public interface IManager { }

    /// <summary>Runs SQL text with its parameters on a request's session.</summary>
    public static class Db
    {
        private static readonly JsonSerializerSettings MapSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        public static NpgsqlCommand Command(NpgsqlConnection conn, NpgsqlTransaction tx, string sql, IEnumerable<Parameter> parameters)
        {
            var cmd = new NpgsqlCommand(sql, conn, tx);
            foreach (var p in parameters ?? Enumerable.Empty<Parameter>())
            {
                var value = p.Value is Enum ? Convert.ToInt32(p.Value) : p.Value ?? DBNull.Value;
                var parameter = new NpgsqlParameter(p.Name.TrimStart('@'), value);
                // Strings go untyped so that PostgreSQL reads them as the column's type.
                if (value is string)
                    parameter.NpgsqlDbType = NpgsqlDbType.Unknown;
                cmd.Parameters.Add(parameter);
            }
            return cmd;
        }

        public static Task<DataTable> TableAsync(RequestTransaction session, string sql, IEnumerable<Parameter> parameters) =>
            session.RunAsync(async (conn, tx) =>
            {
                await using var cmd = Command(conn, tx, sql, parameters);
                await using var reader = await cmd.ExecuteReaderAsync();
                var table = new DataTable();
                table.Load(reader);
                return table;
            });

        public static Task<int> ExecuteAsync(RequestTransaction session, string sql, IEnumerable<Parameter> parameters) =>
            session.RunAsync(async (conn, tx) =>
            {
                await using var cmd = Command(conn, tx, sql, parameters);
                return await cmd.ExecuteNonQueryAsync();
            });

        public static Task<object> ScalarAsync(RequestTransaction session, string sql, IEnumerable<Parameter> parameters) =>
            session.RunAsync(async (conn, tx) =>
            {
                await using var cmd = Command(conn, tx, sql, parameters);
                return await cmd.ExecuteScalarAsync();
            });

        /// <summary>The first row, or a "404" that says what is missing.</summary>
        public static SelectResponse<T> One<T>(List<T> rows, string missing) =>
            rows.Count == 0 ? SelectResponse<T>.CreateErrorResponse("404", missing) : SelectResponse<T>.CreateSuccessResponse("Success", rows[0], 1);

        /// <summary>All the rows, or a "404" that says what is missing when there are none.</summary>
        public static SelectResponse<List<T>> All<T>(List<T> rows, string missing) =>
            rows.Count == 0 ? SelectResponse<List<T>>.CreateErrorResponse("404", missing) : SelectResponse<List<T>>.CreateSuccessResponse("Success", rows, rows.Count);

        /// <summary>The rows of a query, filtered on its own columns, then the tail (e.g. its order).</summary>
        public static async Task<List<T>> QueryAsync<T>(Request request, string query, Unibase.Data.Expressions.Exp filter = null, string tail = "", params Parameter[] parameters)
        {
            var ctx = new SqlContext();
            ctx.Parameters.AddRange(parameters);
            var sql = "select * from (" + query + ") q" + (filter == null ? "" : " where " + filter.Render(ctx)) + " " + tail + Window(request);
            return Map<T>(await TableAsync(request.Transaction, sql, ctx.Parameters));
        }

        /// <summary>The rows a request's Take and Skip keep, where it sets them.</summary>
        private static string Window(Request request) =>
            request is SelectRequest s ? (s.Take > 0 ? " limit " + s.Take : "") + (s.Skip > 0 ? " offset " + s.Skip : "") : "";

        /// <summary>Rows to objects, by column name, case-insensitively.</summary>
        public static List<T> Map<T>(DataTable table) =>
            JsonConvert.DeserializeObject<List<T>>(JsonConvert.SerializeObject(table.ToJson()), MapSettings);

        /// <summary>Runs an Info's own query with the request's filter, sort and paging around it.</summary>
        public static async Task<(List<T> Rows, int Total)> InfoAsync<T>(SelectRequest request) where T : new()
        {
            var info = new T() as BaseInfo;
            var ctx = new SqlContext();
            var sql = "select * from (" + info.GetQuery().Render(ctx) + ") q";
            if (request.Filter() != null)
                sql += " where " + request.Filter().Render(ctx);
            var sort = request.Sort ?? (info.GetType().GetMethod("GetDefaultSort")?.Invoke(info, null) as Unibase.Data.Sorting.SortList);
            var paged = sql;
            if (sort != null && sort.Count > 0)
                paged += " order by " + sort.ToSql();
            if (request.Rows > 0)
                paged += " limit " + request.Rows + " offset " + Math.Max(0, request.Page - 1) * request.Rows;
            else
                paged += Window(request);
            var rows = Map<T>(await TableAsync(request.Transaction, paged, ctx.Parameters));
            var total = request.Rows > 0 ? Convert.ToInt32(await ScalarAsync(request.Transaction, "select count(*) from (" + sql + ") c", ctx.Parameters)) : rows.Count;
            return (rows, total);
        }
    }

    public class Repository
    {
        public async Task<ActionResponse> ExecuteAsync(ActionRequest request, IDmlQuery query)
        {
            var ctx = new SqlContext();
            var sql = query.Render(ctx);
            return ActionResponse.CreateSuccessResponse("Success", await Db.ExecuteAsync(request.Transaction, sql, ctx.Parameters));
        }

        /// <summary>Inserts (new entity) or updates by primary key; the key comes back as "_Id". "__" entries are directives, not columns.</summary>
        public async Task<ActionResponse> SaveAsync(ActionRequest request, EntityOptions options, IDictionary<string, object> values)
        {
            var ctx = new SqlContext();
            var columns = values.Where(v => !v.Key.StartsWith("__") && !(options.IsIdentity && options.IsNewEntity && v.Key.Equals(options.PkColumn, StringComparison.OrdinalIgnoreCase))).ToList();
            if (options.IsNewEntity && !options.IsIdentity)
                columns.Add(new KeyValuePair<string, object>(options.PkColumn, options.Id));
            string sql;
            if (options.IsNewEntity)
                sql = "insert into " + options.TableName + " (" + string.Join(", ", columns.Select(c => c.Key)) + ") values (" +
                      string.Join(", ", columns.Select(c => ctx.Add(c.Value))) + ") returning " + options.PkColumn;
            else
                sql = "update " + options.TableName + " set " + string.Join(", ", columns.Select(c => c.Key + " = " + ctx.Add(c.Value))) +
                      " where " + options.PkColumn + " = " + ctx.Add(options.Id) + " returning " + options.PkColumn;
            var id = await Db.ScalarAsync(request.Transaction, sql, ctx.Parameters);
            if (id == null)
                return ActionResponse.CreateErrorResponse("404", "No row saved in " + options.TableName);
            return ActionResponse.CreateSuccessResponse("Success", new Dictionary<string, object> { ["_Id"] = Convert.ToInt64(id) });
        }

        public async Task<ActionResponse> ExecuteProcedureAsync(ActionRequest request, string name, List<Parameter> parameters)
        {
            var sql = "call " + name + "(" + string.Join(", ", parameters.Select(p => p.Name + " => @" + p.Name)) + ")";
            await Db.ExecuteAsync(request.Transaction, sql, parameters);
            return ActionResponse.CreateSuccessResponse("Success");
        }
    }

    public class DbContext : IDbContext
    {
        public async Task<T> ExecuteScalarAsync<T>(RequestTransaction connection, string sql, InstructionType type, IEnumerable<Parameter> parameters)
        {
            var value = await Db.ScalarAsync(connection, sql, parameters);
            return value == null || value is DBNull ? default : (T)Convert.ChangeType(value, typeof(T));
        }
    }

    /// <summary>Document collections, kept as jsonb rows.</summary>
    public class NsDbContext
    {
        public async Task SaveObjectsToCollectionAsync<T>(RequestTransaction connection, IEnumerable<T> objects, string collection)
        {
            await Db.ExecuteAsync(connection, "delete from unibase_collections where collection = @c", new[] { new Parameter("c", collection) });
            foreach (var o in objects)
                await Db.ExecuteAsync(connection, "insert into unibase_collections (collection, document) values (@c, @d::jsonb)",
                    new[] { new Parameter("c", collection), new Parameter("d", JsonConvert.SerializeObject(o)) });
        }

        public async Task<IEnumerable<T>> GetListAsync<T>(RequestTransaction connection, string collection)
        {
            var table = await Db.TableAsync(connection, "select document::text from unibase_collections where collection = @c", new[] { new Parameter("c", collection) });
            return table.Rows.Cast<DataRow>().Select(r => JsonConvert.DeserializeObject<T>((string)r[0])).ToList();
        }
    }

    public class SelectOptions
    {
        public string DefaultSort { get; set; }
        public object Parameters { get; set; }
        public string Query { get; set; }
        public string __TableName { get; set; }
    }

    public class JsonResult { public string Data { get; set; } }

    public class RequestHandlers
    {
        /// <summary>FormsSelect: the first form whose unique name one of the request's criteria names.</summary>
        public async Task<T> ExecReqRespAsync<T>(RequestType type, SelectRequest request) where T : class
        {
            var names = request.Criterias.SelectMany(c => c.Value).Select(v => Convert.ToString(v.Value?.Value)).ToArray();
            var forms = Db.Map<Unibase.Platform.Forms.Infos.Form>(await Db.TableAsync(request.Transaction,
                "select formid, uniquename, tablename, pkcolumn, installedappid as forminstalledappid from unibase_forms where lower(uniquename) = any(@n) order by formid",
                new[] { new Parameter("n", names.Select(n => n.ToLowerInvariant()).ToArray()) }));
            return (forms.Count == 0 ? SelectResponse<Unibase.Platform.Forms.Infos.Form>.CreateErrorResponse("404", "No form")
                : SelectResponse<Unibase.Platform.Forms.Infos.Form>.CreateSuccessResponse("Success", forms[0], forms.Count)) as T;
        }
    }

    public abstract partial class BaseManager
    {
        protected readonly Repository _repository = new Repository();
        protected readonly DbContext _dbContext = new DbContext();
        protected readonly NsDbContext _nsdbContext = new NsDbContext();

        public Task<DataTable> GetDataTableAsync(SelectRequest request, SelectCommand select, IEnumerable<Parameter> parameters)
        {
            // The statement carries its own values; the list passed beside it names the same ones.
            var ctx = new SqlContext();
            var sql = select.Render(ctx);
            return Db.TableAsync(request.Transaction, sql, ctx.Parameters);
        }

        public async Task<SelectResponse<List<T>>> GetListAsync<T>(SelectRequest request) where T : new()
        {
            var (rows, total) = await Db.InfoAsync<T>(request);
            return SelectResponse<List<T>>.CreateSuccessResponse("Success", rows, total);
        }

        public async Task<SelectResponse<T>> GetSingleAsync<T>(SelectRequest request) where T : new()
        {
            var (rows, _) = await Db.InfoAsync<T>(request);
            return SelectResponse<T>.CreateSuccessResponse(rows.Count == 0 ? null : "Success", rows.FirstOrDefault(), rows.Count);
        }

        public async Task<SelectResponse<JsonResult>> GetJsonAsync(SelectRequest request, string name, SelectOptions options)
        {
            var sort = request.Sort?.ToSql() ?? options.DefaultSort;
            var sql = "select * from (" + options.Query + ") q" + (string.IsNullOrEmpty(sort) ? "" : " order by " + sort);
            var table = await Db.TableAsync(request.Transaction, sql, options.Parameters as IEnumerable<Parameter>);
            return SelectResponse<JsonResult>.CreateSuccessResponse("Success", new JsonResult { Data = JsonConvert.SerializeObject(table.ToJson()) }, table.Rows.Count);
        }

        /// <summary>The host's request handlers, by request type.</summary>
        protected readonly RequestHandlers HEM = new RequestHandlers();

        protected void MessageLog(string context, ref string message) => Console.Error.WriteLine(context + ": " + message);

        public RequestTransaction GetConnection(Request request) => request.Transaction;
        public Task<RequestTransaction> GetConnectionAsync(Request request) => Task.FromResult(request.Transaction);
    }
}

namespace Unibase.Core.Helpers
{
    public static class JsonHelper
    {
        public static List<Dictionary<string, object>> ToJson(this DataTable table)
        {
            var list = new List<Dictionary<string, object>>();
            if (table == null)
                return list;
            foreach (DataRow row in table.Rows)
                list.Add(table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => row[c] is DBNull ? null : row[c]));
            return list;
        }
    }
}
