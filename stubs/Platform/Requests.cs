// Stand-in for the host platform's requests, responses and Infos (Unibase.Platform.Data): identity,
// one Npgsql connection and transaction per request, filters, sorting and paging.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Npgsql;
using Unibase.Data.Expressions;
using Unibase.Data.Sorting;

namespace Unibase.Platform.Data
{
    /// <summary>The database session of one host request: a connection string and the open transaction, if any.</summary>
    public class RequestTransaction : IDisposable
    {
        public static string ConnectionString { get; set; }

        internal NpgsqlConnection Connection;
        internal NpgsqlTransaction Transaction;
        public bool StartedLocal { get; internal set; }
        internal RequestTransaction Session;

        static RequestTransaction() { AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true); }

        /// <summary>Runs the work on the open transaction's connection, or on a pooled connection of its own.</summary>
        public async Task<T> RunAsync<T>(Func<NpgsqlConnection, NpgsqlTransaction, Task<T>> work)
        {
            var session = Session ?? this;
            if (session.Transaction != null)
                return await work(session.Connection, session.Transaction);
            await using var conn = new NpgsqlConnection(ConnectionString);
            await conn.OpenAsync();
            return await work(conn, null);
        }

        public void Dispose()
        {
            var session = Session ?? this;
            if (StartedLocal && session.Transaction != null)
            {
                session.Transaction.Rollback();
                session.Close();
            }
        }

        internal void Close()
        {
            Transaction?.Dispose();
            Connection?.Dispose();
            Transaction = null;
            Connection = null;
        }
    }

    public class Setting { public string SettingValue { get; set; } }

    public class AppIdentity
    {
        public AppIdentity() { }
        public AppIdentity(string sessionId, long tenantId) { SessionId = sessionId; TenantId = tenantId; }
        public string SessionId { get; set; }
        public long TenantId { get; set; }
        public long UserId { get; set; }
        public string Name { get; set; }
        public string UnibaseId { get; set; }
        public bool IsAdmin { get; set; }
        public string TenantName { get; set; }
        public Unibase.Platform.Common.Managers.Tenant Tenant { get; set; }
        public Dictionary<string, Setting> Settings { get; set; } = new Dictionary<string, Setting>();
        public Setting GetSetting(string name) => Settings.TryGetValue(name, out var s) ? s : new Setting();
        public void ConfigureSettings() { }
    }

    public abstract class Request
    {
        public AppIdentity Identity { get; set; } = new AppIdentity();
        public RequestTransaction Transaction { get; protected set; } = new RequestTransaction();

        public async Task<RequestTransaction> BeginTransactionAsync()
        {
            if (Transaction.Transaction != null)
                return new RequestTransaction { Session = Transaction };
            Transaction.Connection = new NpgsqlConnection(RequestTransaction.ConnectionString);
            await Transaction.Connection.OpenAsync();
            Transaction.Transaction = await Transaction.Connection.BeginTransactionAsync();
            return new RequestTransaction { Session = Transaction, StartedLocal = true };
        }

        public async Task CommitTransactionAsync()
        {
            if (Transaction.Transaction == null) return;
            await Transaction.Transaction.CommitAsync();
            Transaction.Close();
        }

        public async Task RollbackTransactionAsync()
        {
            if (Transaction.Transaction == null) return;
            await Transaction.Transaction.RollbackAsync();
            Transaction.Close();
        }
    }

    public partial class ActionRequest : Request
    {
        public ActionRequest() { }
        public ActionRequest(RequestTransaction transaction) { Transaction = transaction; }
        public static ActionRequest FromRequest(Request request) => new ActionRequest(request.Transaction) { Identity = request.Identity };
    }

    public partial class SelectRequest : Request
    {
        private Exp _filter;
        public SelectRequest() { }
        public SelectRequest(RequestTransaction transaction) { Transaction = transaction; }
        public static SelectRequest FromRequest(Request request) => new SelectRequest(request.Transaction) { Identity = request.Identity };

        public Exp Filter() => _filter;
        public void Filter(Exp exp) { _filter = exp; }
        public SortList Sort { get; private set; }
        public void SortBy(SortList sort) { Sort = sort; }
        public int Page { get; private set; }
        public int Rows { get; private set; }
        public void SetPaging(int page, int rows) { Page = page; Rows = rows; }
        public List<Criteria> Criterias { get; set; } = new List<Criteria>();
    }

    // Error, Failed and Failure are one value here, so each of the plug-in's failure checks works as written.
    public enum ResponseStatus { Error = 0, Failed = 0, Failure = 0, Success = 1 }

    public class SelectResponse<T>
    {
        public ResponseStatus Status { get; set; } = ResponseStatus.Success;
        public string Code { get; set; }
        public string Message { get; set; }
        public T Result { get; set; }
        public int TotalRecords { get; set; }

        public static SelectResponse<T> CreateErrorResponse(string code, string message) => new SelectResponse<T> { Status = ResponseStatus.Error, Code = code, Message = message };
        public static SelectResponse<T> CreateSuccessResponse(string message, T result, int totalRecords) => new SelectResponse<T> { Code = message, Message = message, Result = result, TotalRecords = totalRecords };
    }

    public partial class ActionResponse
    {
        public ResponseStatus Status { get; set; } = ResponseStatus.Success;
        public string Code { get; set; }
        public string Message { get; set; }
        public object Result { get; set; }

        public static ActionResponse CreateErrorResponse(string code, string message) => new ActionResponse { Status = ResponseStatus.Error, Code = code, Message = message };
        public static ActionResponse CreateSuccessResponse(string message, object result = null) => new ActionResponse { Code = message, Message = message, Result = result };
    }

    public partial class ActionResponse<T> : ActionResponse
    {
        public new T Result { get => base.Result is T t ? t : default; set => base.Result = value; }
        public int TotalRecords { get; set; }

        public static new ActionResponse<T> CreateErrorResponse(string code, string message) => new ActionResponse<T> { Status = ResponseStatus.Error, Code = code, Message = message };
        public static ActionResponse<T> CreateSuccessResponse(string message, T result) => new ActionResponse<T> { Code = message, Message = message, Result = result };
        public static ActionResponse<T> CreateSuccessResponse(string message) => new ActionResponse<T> { Code = message, Message = message };
    }

    public class EntityOptions
    {
        public bool IsIdentity { get; set; }
        public bool IsNewEntity { get; set; }
        public string TableName { get; set; }
        public string PkColumn { get; set; }
        public bool IsExcludeFromAudit { get; set; }
        public long Id { get; set; }
    }

    public interface IInfo
    {
        Unibase.Data.Sql.Select GetQuery();
    }

    /// <summary>Base of the Infos: the platform columns that their queries select.</summary>
    public abstract class BaseInfo
    {
        public string VersionGuid { get; set; }
        public int StatusId { get; set; }
        public long TenantId { get; set; }
        public long StageId { get; set; }
        public abstract Unibase.Data.Sql.Select GetQuery();
    }

    public enum ResponseCode { OK = 200, NoContent = 204 }
    public enum Operator { Eq, Or, And, Equal = Eq }
    public enum RequestType { FormsSelect }

    /// <summary>A criteria group: its values joined by the operator.</summary>
    public class Criteria
    {
        public Operator Operator { get; set; }
        public List<CriteriaValue> Value { get; set; } = new List<CriteriaValue>();
    }

    public class CriteriaValue
    {
        public string Key { get; set; }
        public Operator Operator { get; set; }
        public CriteriaItem Value { get; set; }
    }

    public class CriteriaItem { public object Value { get; set; } }

    public interface IRequest { }
    public abstract class BaseRequest { }
}
