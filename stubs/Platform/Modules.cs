// Stand-in for the host platform's own modules (apps and stages, series, reminders, integrations,
// common, membership, templates, files): only the members the plug-in calls, each answering from
// its tables in schema.sql.
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using Unibase.Data;
using Unibase.Platform.Apps.Infos;
using Unibase.Platform.Apps.Requests;
using Unibase.Platform.Data;
using Unibase.Platform.Managers;

namespace Unibase.Platform.Apps.Infos
{
    public class App
    {
        public long InstalledAppId { get; set; }
        public long AppKeyId { get; set; }
        public string UniqueName { get; set; }
        public string AppTitle { get; set; }
    }

    public class Stage
    {
        public enum Property { StageId, StageName, IsActive }
        public long StageId { get; set; }
        public string StageName { get; set; }
        public long StageStatusId { get; set; }
        public int RefStatusId { get; set; }
        public long InstalledAppId { get; set; }
    }
}

namespace Unibase.Platform.Apps.Requests
{
    public class ChangeStage
    {
        public string VersionGuid { get; set; }
        public long InstalledAppId { get; set; }
        public long OldStageId { get; set; }
        public long StageId { get; set; }
    }
}

namespace Unibase.Platform.Apps.Managers
{
    public partial interface IAppManager
    {
        Task<SelectResponse<App>> GetInstalledAppAsync(SelectRequest request, string uniqueName);
        Task<SelectResponse<List<App>>> GetInstalledAppsAsync(SelectRequest request, string uniqueName);
    }

    public partial interface IStageManager
    {
        Task<SelectResponse<Stage>> GetFirstStageAsync(SelectRequest request, long installedAppId, int refStatusId);
        Task<SelectResponse<Stage>> GetStageByStageStatusAsync(SelectRequest request, long installedAppId, string stageStatusName);
        Task<ActionResponse> ChangeStageAsync(ActionRequest request, ChangeStage stage);
    }

    public partial class AppManager : BaseManager, IAppManager
    {
        private static async Task<List<App>> AppsAsync(Request request, string uniqueName) =>
            Db.Map<App>(await Db.TableAsync(request.Transaction, "select * from unibase_apps where lower(uniquename) = lower(@n)", new[] { new Parameter("n", uniqueName) }));

        public async Task<SelectResponse<App>> GetInstalledAppAsync(SelectRequest request, string uniqueName)
        {
            var apps = await AppsAsync(request, uniqueName);
            return Db.One(apps, "App " + uniqueName + " is not installed");
        }

        public async Task<SelectResponse<List<App>>> GetInstalledAppsAsync(SelectRequest request, string uniqueName)
        {
            var apps = await AppsAsync(request, uniqueName);
            return Db.All(apps, "App " + uniqueName + " is not installed");
        }
    }

    /// <summary>Stages of an app by their status's reference number; each change writes an audit row.</summary>
    public partial class StageManager : BaseManager, IStageManager
    {
        private const string Query = "select s.stageid, s.stagename, s.stagestatusid, ss.refstatusid, s.installedappid from unibase_stages s inner join unibase_stagestatus ss on ss.stagestatusid = s.stagestatusid ";

        private static SelectResponse<Stage> First(List<Stage> stages, string what) =>
            Db.One(stages, "No stage " + what);

        public async Task<SelectResponse<Stage>> GetFirstStageAsync(SelectRequest request, long installedAppId, int refStatusId) =>
            First(Db.Map<Stage>(await Db.TableAsync(request.Transaction, Query + "where s.installedappid = @a and ss.refstatusid = @r order by s.stageid",
                new[] { new Parameter("a", installedAppId), new Parameter("r", refStatusId) })), "of status " + refStatusId + " in app " + installedAppId);

        public async Task<SelectResponse<Stage>> GetStageByStageStatusAsync(SelectRequest request, long installedAppId, string stageStatusName) =>
            First(Db.Map<Stage>(await Db.TableAsync(request.Transaction, Query + "where s.installedappid = @a and lower(ss.stagestatusname) = lower(@n) order by s.stageid",
                new[] { new Parameter("a", installedAppId), new Parameter("n", stageStatusName) })), stageStatusName + " in app " + installedAppId);

        public async Task<ActionResponse> ChangeStageAsync(ActionRequest request, ChangeStage stage)
        {
            var name = await Db.ScalarAsync(request.Transaction, "select stagename from unibase_stages where stageid = @s", new[] { new Parameter("s", stage.StageId) });
            if (name == null)
                return ActionResponse.CreateErrorResponse("404", "No stage " + stage.StageId);
            var table = await Db.ScalarAsync(request.Transaction, "select tablename from unibase_apps where installedappid = @a", new[] { new Parameter("a", stage.InstalledAppId) }) as string;
            if (table != null)
                await Db.ExecuteAsync(request.Transaction, "update " + table + " set stageid = @s where versionguid = @g", new[] { new Parameter("s", stage.StageId), new Parameter("g", stage.VersionGuid) });
            await Db.ExecuteAsync(request.Transaction, "insert into unibase_audits (refguid, installedappid, oldstageid, stageid, message, createdby) values (@g, @a, @o, @s, @m, @u)",
                new[] { new Parameter("g", stage.VersionGuid), new Parameter("a", stage.InstalledAppId), new Parameter("o", stage.OldStageId), new Parameter("s", stage.StageId),
                        new Parameter("m", "Stage changed to " + name), new Parameter("u", request.Identity.UserId) });
            return ActionResponse.CreateSuccessResponse("Success", stage.StageId);
        }
    }
}

namespace Unibase.Platform.Series.Infos
{
    public class Series
    {
        public enum Property { SeriesId, FormInstalledAppId }
        public long SeriesId { get; set; }
        public long InstalledAppId { get; set; }
        public long AppKeyId { get; set; }
        public string Prefix { get; set; }
    }
}

namespace Unibase.Platform.Series.Requests
{
    public class GenerateSeries
    {
        public long SeriesId { get; set; }
        public DateTime TransactionDate { get; set; }
        public string TableName { get; set; }
        public string SeriesColumnName { get; set; }
    }

    public class GeneratedSeries { public string SeriesCode { get; set; } }
}

namespace Unibase.Platform.Series.Managers
{
    using Unibase.Platform.Series.Infos;
    using Unibase.Platform.Series.Requests;

    public interface ISeriesManager
    {
        Task<SelectResponse<List<Series>>> GetSeriesByInstallAppIdAsync(SelectRequest request, long installedAppId);
        Task<SelectResponse<Series>> GetSeriesByInstallAppIdandAppKeyidAsync(SelectRequest request, long installedAppId, long appKeyId);
        Task<SelectResponse<List<Series>>> GetSeriesAsync(SelectRequest request);
        Task<ActionResponse<GeneratedSeries>> GenerateSeriesCodeForQueueAsync(ActionRequest request, long seriesId, DateTime date);
        Task<ActionResponse<GeneratedSeries>> AddSeriesCodeGenerationToQueueAsync(ActionRequest request, GenerateSeries series);
    }

    /// <summary>Numbering series: each code is the series prefix and its next number.</summary>
    public class SeriesManager : BaseManager, ISeriesManager
    {
        private static async Task<List<Series>> SeriesAsync(Request request, string where, params Parameter[] parameters) =>
            Db.Map<Series>(await Db.TableAsync(request.Transaction, "select * from unibase_series " + where + " order by seriesid", parameters));

        private static SelectResponse<List<Series>> List(List<Series> s) =>
            Db.All(s, "No series");

        public async Task<SelectResponse<List<Series>>> GetSeriesByInstallAppIdAsync(SelectRequest request, long installedAppId) =>
            List(await SeriesAsync(request, "where installedappid = @a", new Parameter("a", installedAppId)));

        public async Task<SelectResponse<Series>> GetSeriesByInstallAppIdandAppKeyidAsync(SelectRequest request, long installedAppId, long appKeyId)
        {
            var s = await SeriesAsync(request, "where installedappid = @a and appkeyid = @k", new Parameter("a", installedAppId), new Parameter("k", appKeyId));
            return Db.One(s, "No series");
        }

        /// <summary>The series of the app whose form installed-app id the request's filter names, or all.</summary>
        public async Task<SelectResponse<List<Series>>> GetSeriesAsync(SelectRequest request)
        {
            var ctx = new Unibase.Data.Sql.SqlContext();
            var where = request.Filter() == null ? "" : "where " + request.Filter().Render(ctx).Replace("FormInstalledAppId", "installedappid");
            return List(Db.Map<Series>(await Db.TableAsync(request.Transaction, "select * from unibase_series " + where + " order by seriesid", ctx.Parameters)));
        }

        public async Task<ActionResponse<GeneratedSeries>> GenerateSeriesCodeForQueueAsync(ActionRequest request, long seriesId, DateTime date)
        {
            var table = await Db.TableAsync(request.Transaction, "update unibase_series set nextnumber = nextnumber + 1 where seriesid = @s returning coalesce(prefix, '') || (nextnumber - 1)",
                new[] { new Parameter("s", seriesId) });
            return table.Rows.Count == 0 ? ActionResponse<GeneratedSeries>.CreateErrorResponse("404", "No series " + seriesId)
                : ActionResponse<GeneratedSeries>.CreateSuccessResponse("Success", new GeneratedSeries { SeriesCode = (string)table.Rows[0][0] });
        }

        /// <summary>The next code of the series, for the caller to write into the named column.</summary>
        public async Task<ActionResponse<GeneratedSeries>> AddSeriesCodeGenerationToQueueAsync(ActionRequest request, GenerateSeries series)
        {
            var code = await GenerateSeriesCodeForQueueAsync(request, series.SeriesId, series.TransactionDate);
            return code;
        }
    }
}

namespace Unibase.Platform.Reminders.Requests
{
    public enum ReminderStatus { cd_open = 1, cd_closed = 2 }

    public class Reminder
    {
        public enum ReminderType { cd_taskreminder = 1 }
        public int ReminderStatusId { get; set; }
        public int ReminderTypeId { get; set; }
        public long FromUserId { get; set; }
        public string FromUserName { get; set; }
        public string FromUnibaseId { get; set; }
        public long ToUserId { get; set; }
        public string ToUserName { get; set; }
        public string Subject { get; set; }
        public string Message { get; set; }
        public DateTime ReminderDate { get; set; }
    }
}

namespace Unibase.Platform.Reminders.Managers
{
    using Unibase.Platform.Reminders.Requests;

    public interface IReminderManager
    {
        Task<ActionResponse> SendReminderAsync(ActionRequest request, Reminder reminder);
        Task<ActionResponse> RunUnibaseTaskAsync<T>(ActionRequest request, string title, Func<Task<T>> work, bool wait = true, int retries = 0, int delay = 0) where T : ActionResponse;
    }

    public class ReminderManager : BaseManager, IReminderManager
    {
        public async Task<ActionResponse> SendReminderAsync(ActionRequest request, Reminder r)
        {
            await Db.ExecuteAsync(request.Transaction, "insert into unibase_reminders (remindertypeid, reminderstatusid, fromuserid, fromusername, fromunibaseid, touserid, tousername, subject, message, reminderdate) " +
                "values (@t, @s, @fu, @fn, @fi, @tu, @tn, @sub, @m, @d)",
                new[] { new Parameter("t", r.ReminderTypeId), new Parameter("s", r.ReminderStatusId), new Parameter("fu", r.FromUserId), new Parameter("fn", r.FromUserName),
                        new Parameter("fi", r.FromUnibaseId), new Parameter("tu", r.ToUserId), new Parameter("tn", r.ToUserName), new Parameter("sub", r.Subject),
                        new Parameter("m", r.Message), new Parameter("d", r.ReminderDate == default ? DateTime.UtcNow : r.ReminderDate) });
            return ActionResponse.CreateSuccessResponse("Success");
        }

        /// <summary>The host's task runner: here the task runs at once, to its end, and its response is returned.</summary>
        public async Task<ActionResponse> RunUnibaseTaskAsync<T>(ActionRequest request, string title, Func<Task<T>> work, bool wait = true, int retries = 0, int delay = 0) where T : ActionResponse
            => await work();
    }
}

namespace Unibase.Platform.DataSources.Requests
{
    public class SetApiOptions { public Dictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>(); }
    public class GetApiOptions { public Dictionary<string, object> Parameters { get; set; } = new Dictionary<string, object>(); }
}

namespace Unibase.Platform.Integrations.Requests
{
    using Unibase.Platform.DataSources.Requests;

    public class ExecuteService
    {
        public ExpandoObject PayLoad { get; set; }
        public SetApiOptions SetOptions { get; set; }
        public GetApiOptions GetOptions { get; set; }
        public List<object> ParentResult { get; set; }
    }
}

namespace Unibase.Platform.Integrations.Managers
{
    using Unibase.Platform.Integrations.Requests;

    public interface IIntegratorManager
    {
        Task<ActionResponse> ExecuteRequestByServiceCodeAsync(ActionRequest request, string serviceCode, ExecuteService service);
    }
}

namespace Unibase.Platform.Common.Managers
{
    public class Tenant
    {
        public long TenantId { get; set; }
        public string TenantName { get; set; }
        public string ClusterCode { get; set; }
    }

    public interface ICommonManager { Task<SelectResponse<Tenant>> GetTenantByNameAsync(SelectRequest request, string name); }
    public interface IAuditManager { }
    public interface IUserManager { Task<SelectResponse<Unibase.Platform.Membership.Requests.User>> GetParentAnonymousUserAsync(SelectRequest request, long tenantId); }

    public class CommonManager : BaseManager, ICommonManager, IAuditManager
    {
        public async Task<SelectResponse<Tenant>> GetTenantByNameAsync(SelectRequest request, string name)
        {
            var t = Db.Map<Tenant>(await Db.TableAsync(request.Transaction, "select * from unibase_tenants where lower(tenantname) = lower(@n)", new[] { new Parameter("n", name) }));
            return Db.One(t, "No tenant " + name);
        }
    }

    public class UserManager : BaseManager, IUserManager
    {
        /// <summary>The tenant's anonymous user, the one its portal acts as.</summary>
        public async Task<SelectResponse<Unibase.Platform.Membership.Requests.User>> GetParentAnonymousUserAsync(SelectRequest request, long tenantId)
        {
            var u = Db.Map<Unibase.Platform.Membership.Requests.User>(await Db.TableAsync(request.Transaction, "select * from unibasecmn_users where isanonymous and defaulttenantid = @t order by userid", new[] { new Parameter("t", tenantId) }));
            return Db.One(u, "No anonymous user");
        }
    }
}

namespace Unibase.Platform.Membership.Requests
{
    public class User
    {
        public long UserId { get; set; }
        public string UserName { get; set; }
        public string PhoneNumber { get; set; }
        public string UnibaseId { get; set; }
        public long DefaultTenantId { get; set; }
        public string Cin { get; set; }
        public bool IsRestrictedUser { get; set; }
    }
}

namespace Unibase.Platform.Membership.Managers
{
    using Unibase.Platform.Membership.Requests;

    public interface IMembershipManager { Task<ActionResponse<User>> SaveUserAsync(ActionRequest request, User user); }
    public partial interface IIdentityManager { Task<AppIdentity> GetIdentityAsync(SelectRequest request, string userName); }

    public partial class MembershipManager : BaseManager, IMembershipManager, IIdentityManager
    {
        public async Task<ActionResponse<User>> SaveUserAsync(ActionRequest request, User user)
        {
            var id = await Db.ScalarAsync(request.Transaction, "insert into unibasecmn_users (username, phonenumber, unibaseid, defaulttenantid, cin) values (@n, @p, @u, @t, @c) returning userid",
                new[] { new Parameter("n", user.UserName), new Parameter("p", user.PhoneNumber), new Parameter("u", user.UnibaseId ?? user.UserName), new Parameter("t", user.DefaultTenantId), new Parameter("c", user.Cin) });
            user.UserId = Convert.ToInt64(id);
            return ActionResponse<User>.CreateSuccessResponse("Success", user);
        }

        public async Task<AppIdentity> GetIdentityAsync(SelectRequest request, string userName)
        {
            var u = Db.Map<User>(await Db.TableAsync(request.Transaction, "select * from unibasecmn_users where lower(username) = lower(@n)", new[] { new Parameter("n", userName) }));
            if (u.Count == 0)
                return null;
            return new AppIdentity(null, u[0].DefaultTenantId) { UserId = u[0].UserId, Name = u[0].UserName, UnibaseId = u[0].UnibaseId };
        }
    }
}
