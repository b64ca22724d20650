// Stand-in for the host's support module and the host members that the Support providers call in their
// own request shapes (filter lists, select/action states, session, responses with Response/Data):
// each answers from its tables in schema.sql.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using Unibase.Data;
using Unibase.Data.Expressions;
using Unibase.Platform.Data;
using Unibase.Platform.Managers;

namespace Unibase.Platform.Data
{
    public enum ActionState { Beginning, Completed }
    public enum AppMode { Add, Edit }
    public enum FilterValueType { String, Long }
    public static class FilterConstants { public const string EqualTo = "="; }
    public static class ConjunctionConstants { public const string And = "and"; }
    public static class FilterOperators { public const Operator Equal = Operator.Eq; }
    public static class FilterLogics { public const Operator And = Operator.And, Or = Operator.Or; }

    public class FilterExpression { public string FieldName { get; set; } public object FilterValue { get; set; } public string FilterOperator { get; set; } public string ConjunctionType { get; set; } }

    public class Filter
    {
        public Filter() { }
        public Filter(string key, object value, Operator op = Operator.Eq) { Key = key; Value = value; Operator = op; }
        public string Key { get; set; }
        public object Value { get; set; }
        public Operator Operator { get; set; }
        public Operator Logic { get; set; } = Operator.And;
        public FilterValueType ValueType { get; set; }
        public int LeftBracketCount { get; set; }
        public int RightBracketCount { get; set; }
    }


    /// <summary>A request's filters in any of the shapes callers give them, as one expression (joined left to right).</summary>
    public class FilterSet
    {
        public Exp Exp { get; private set; }
        private static FilterSet Of(IEnumerable<(string Key, object Value, Operator Logic)> f)
        {
            Exp exp = null; var logic = Operator.And;
            foreach (var x in f) { var e = Exp.Eq(x.Key, x.Value); exp = logic == Operator.Or ? exp | e : exp & e; logic = x.Logic; }
            return new FilterSet { Exp = exp };
        }
        public static implicit operator FilterSet(List<FilterExpression> f) => Of(f.Select(x => (x.FieldName, x.FilterValue, Operator.And)));
        public static implicit operator FilterSet(List<Filter> f) => Of(f.Select(x => (x.Key, x.Value, x.Logic)));
        public static implicit operator FilterSet(Unibase.Platform.Queries.FilterGroup g) => g.Filters;
    }

    public class ActionParameters { public object FormValues { get; set; } public AppMode AppMode { get; set; } }
    public class RequestContext { public AppIdentity AuthToken { get; set; } internal RequestTransaction Transaction; }
    public class Session { public long AppId { get; set; } public long AccountId { get; set; } public long UserId { get; set; } public string Language { get; set; } = "en"; }

    public partial class ActionRequest
    {
        public RequestContext Context { get => new RequestContext { AuthToken = Identity, Transaction = Transaction }; set { Identity = value.AuthToken; Transaction = value.Transaction; } }
        public ActionState ActionState { get; set; }
        public ActionParameters Parameters { get; set; } = new ActionParameters();
        public Unibase.Platform.Keys.UniqueKey AppId { get; set; }
        public Unibase.Platform.Keys.UniqueKey UniqueId { get; set; }
        public Session Session { get; set; } = new Session();
        public IDictionary<string, object> Data { get; set; } = new Dictionary<string, object>();
        public IDictionary<string, object> Entity { get; set; }
        public long CurrentUserId => Identity.UserId;
    }

    public partial class SelectRequest
    {
        public int PageSize { get; set; }
        public FilterSet Filters { set => Filter(value.Exp); }
        public int Skip { get; set; }
        public int Take { get; set; }
        public List<string> Columns { get; set; }
        public List<Unibase.Platform.Forms.Requests.Sort> Sorts
        {
            set
            {
                var sort = new Unibase.Data.Sorting.SortList();
                sort.AddRange(value.Select(s => new Unibase.Data.Sorting.Sort(s.Key, s.Direction == Unibase.Platform.Forms.Requests.SortDirections.Descending ? Unibase.Data.Enums.SortOrder.Descending : Unibase.Data.Enums.SortOrder.Ascending)));
                SortBy(sort);
            }
        }
        public long WireId { get; set; }
        public IList Fillers { get; set; }
        public Unibase.Platform.Keys.UniqueKey UniqueId { get; set; }
    }

    public partial class ActionResponse { public object Additional { get; set; } }

    public partial class ActionResponse<T>
    {
        public ActionResponse() { }
        public ActionResponse(bool success) { Status = success ? ResponseStatus.Success : ResponseStatus.Error; }
        public T Response { get => Result; set => Result = value; }
        public T Data { get => Result; set => Result = value; }
        public void CreateError(string code, string message) { Status = ResponseStatus.Error; Code = code; Message = message; }
    }

    /// <summary>The answer shape of the host's list members: Success with Response, or Data.</summary>
    public class ListResponse<T>
    {
        public ListResponse(T rows) { Response = rows; }
        public bool Success { get; set; } = true;
        public T Response { get; set; }
        public T Data => Response;
    }

    public static class Rows
    {
        public static SelectResponse<T> One<T>(List<T> rows, string what) =>
            Db.One(rows, what + " doesn't exist");
        public static SelectResponse<List<T>> All<T>(List<T> rows) => SelectResponse<List<T>>.CreateSuccessResponse("Success", rows, rows.Count);
    }
}

namespace Unibase.Platform.Queries
{
    public class FilterGroup { public List<Filter> Filters { get; set; } = new List<Filter>(); }
    public class Filler<T> { public System.Linq.Expressions.Expression<Func<T, object>> Expression { get; set; } }
}

namespace Unibase.Platform.Managers
{
    public abstract partial class BaseManager
    {
        public T GetService<T>() => Unibase.Dependency.DependencyConfig.Resolve<T>();
        public T GetManager<T>() => Unibase.Dependency.DependencyConfig.Resolve<T>();
    }
}

namespace Unibase.Platform.Forms.Providers
{
    public class ActionOption { }
    public class CurrentApp { public long Id { get; set; } public string Code { get; set; } }

    public partial class DocParameter
    {
        public IDictionary<string, object> ObjectValue => Parameters as IDictionary<string, object>;
        public object Resource => Parameters;
    }

    public partial class FormActionProviderObject
    {
        public List<DocParameter> DocParameters => DocParametersList;
        public CurrentApp CurrentApp { get; set; } = new CurrentApp();
        public Unibase.Platform.Forms.Infos.FormView Form { get; set; }
    }

    public partial class FormActionResponse { public Unibase.Platform.Forms.Infos.FormView Form { get; set; } }
}

namespace Unibase.Platform.Forms.Infos
{
    public class FormFieldOption { public Dictionary<string, object> Extended { get; set; } public long Key { get; set; } public string Label { get; set; } public object Value { get; set; } }
    public class FormFieldInfo { public object Value { get; set; } public bool IsCustom { get; set; } public bool Selected { get; set; } public string Label { get; set; } public string Field { get; set; } }
    public class FormField
    {
        public object Value { get; set; }
        public List<FormFieldOption> Options { get; set; }
        public bool Disabled { get; set; }
        public Dictionary<string, object> ExtendedInfo { get; set; } = new Dictionary<string, object>();
    }
    public class FormData { public Dictionary<string, FormField> Fields { get; set; } = new Dictionary<string, FormField>(); }
    public class FormView { public FormData Data { get; set; } = new FormData(); }
}

namespace Unibase.Platform.Forms.Helpers
{
    public static class ObjectHelper
    {
        public static object GetPropertyValue(IDictionary<string, object> obj, string name) => obj.TryGetValue(name, out var v) ? v : null;
        public static int IndexOfCI(this string s, string value) => s.IndexOf(value, StringComparison.OrdinalIgnoreCase);
    }
}

namespace Unibase.Platform.Forms
{
    public static class ExpandoExtensions
    {
        public static IDictionary<string, object> AddProperties(this ExpandoObject o, object values)
        {
            IDictionary<string, object> d = o;
            foreach (var kv in values as IDictionary<string, object> ?? new Dictionary<string, object>())
                d[kv.Key] = kv.Value;
            return d;
        }
    }
}

namespace Unibase.Platform.Core.Extensions
{
    public static class HttpContextExtension
    {
        /// <summary>The state ids of a workflow (stage), comma separated.</summary>
        public static string ResolveStates(long workflowId) =>
            string.Join(",", Db.TableAsync(new SelectRequest().Transaction, "select statecategoryid from unibase_statecategories where stageid = @s order by statecategoryid", new[] { new Parameter("s", workflowId) })
                .Result.Rows.Cast<System.Data.DataRow>().Select(r => r[0]));
    }
}

namespace Unibase.Platform.Core.Common.Constants.ProcessSettings
{
    public static class WorkflowProcessSettings { public const string WorkflowId = "WorkflowId", WorkflowObject = "WorkflowObject", WorkflowCode = "WorkflowCode", WorkflowName = "WorkflowName"; }
}

namespace Bitbus.Azref
{
    /// <summary>Stand-in for the key service: a key's identifier is the key itself.</summary>
    public class AzureUniqueKeyManager
    {
        public static AzureUniqueKeyManager GetInstance { get; } = new AzureUniqueKeyManager();
        public Unibase.Platform.Keys.UniqueKey GetBizapesaIdentifier(Unibase.Platform.Keys.UniqueKey key) => key;
    }
}

namespace Bizgaze.Support
{
    using Unibase.Platform.Keys;
    public static class Actions { public static UniqueKey UpdateContactMailAndPhoneNo = new UniqueKey("Bizgaze", ModuleType.App, "Support", "Support", UniqueType.ActionProvider, "UpdateContactMailAndPhoneNo"); }
    public static class Resources
    {
        public static class Constants { public static long SupportAppId = 1; }
        public static class Welviviasupport
        {
            public static class IdentityKeys
            {
                public static UniqueKey OnPremiseAppKey = new UniqueKey { Identifier = "1" };
                public static UniqueKey OnPremiseApp = new UniqueKey { Identifier = "onpremise" };
            }
        }
    }
}

namespace Bizgaze.CRM
{
    public static class Resources { public static class Apps { public static Unibase.Platform.Keys.UniqueKey Contacts = new Unibase.Platform.Keys.UniqueKey { Identifier = "Bizgaze_Platform_CRM_Contacts" }; } }
}

namespace Bizgaze.Support.Infos
{
    public partial class TicketGroup : BaseInfo
    {
        public enum Property { TicketGroupId, Id }
        public long AppId { get; set; }
        public long TagId { get; set; }
        public long LoBId { get; set; }
        public long Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public long WireId { get; set; }
        public string GroupName { get; set; }
        public override Unibase.Data.Sql.Select GetQuery() => new Unibase.Data.Sql.Select("bizgazesupport_ticketgroups")
            .Columns("*", "ticketgroupid as id", "ticketgroupid as wireid", "groupname as name", "statusid as status");
    }

    public class QueueGroup { public long ID { get; set; } public string Name { get; set; } public string QueueType { get; set; } public long? Group { get; set; } public List<long> Users { get; set; } }
    public class CategoryGroup { public long Group { get; set; } }
    public class TicketIssue
    {
        public long TicketID { get; set; }
        public long ID { get; set; }
        public long Id { get => ID; set => ID = value; }
        public long TicketIssueID { get; set; }
        public long ProblemDescriptionID { get; set; }
        public string DiagnosticsMessage { get; set; }
        public string Code { get; set; }
        public string GroupCode { get; set; }
        public long ParentId { get; set; }
        public string Name { get; set; }
    }
    public class TicketIssueKnowledgArticleMapping { public long ArticleId { get; set; } public bool IsActive { get; set; } }
    public class Issue { public long IssueId { get; set; } }
    public class HelpSetting { public long BranchId { get; set; } public long RoleId { get; set; } public long Value { get; set; } }
    public class Admin { public long Id { get; set; } }
    public class Tag { public string TagValue { get; set; } }
    public class GroupWiseTag { public string GroupName { get; set; } public Tag Tag { get; set; } public long UserRoleKey { get; set; } public DateTime CreatedDate { get; set; } public Ticket Ticket { get; set; } }

    public partial class Ticket
    {
        public long WireId { get; set; }
        public List<GroupWiseTag> GroupWiseTags { get; set; }
        public List<Requests.TicketIssue> TicketIssues { get; set; }
    }
}

namespace Bizgaze.Support.Requests
{
    public class TicketIssue
    {
        public long TicketId { get; set; }
        public long IssueId { get; set; }
        public long InstalledappId { get; set; }
        public long TicketIssueId { get; set; }
        public string TicketIssueParentName { get; set; }
        public string TicketIssueSubName { get; set; }
        public long SupportSettingId { get; set; }
        public Infos.Ticket Ticket { get; set; }
        public long UserRoleKey { get; set; }
        public DateTime CreatedDate { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsEditable { get; set; }
    }
}

namespace Bizgaze.Support.Managers
{
    using Bizgaze.Support.Infos;

    public partial interface ISupportManager
    {
        ISupportManager WithUser(long userId);
        Task<SelectResponse<List<QueueGroup>>> SelectTicketGroupsAsync(SelectRequest request);
        Task<SelectResponse<List<CategoryGroup>>> SelectCategoryGroupsAsync(SelectRequest request);
        Task<SelectResponse<List<TicketIssue>>> SelectTicketIssuesAsync(SelectRequest request);
        Task<ActionResponse> ExecuteUserRoleActionAsync(ActionRequest request, long ticketId);
        Task<ActionResponse> ExecuteTicketGroupActionAsync(ActionRequest request, long ticketId);
        Task<SelectResponse<Issue>> GetIssueAsync(SelectRequest request, string name);
        Task<SelectResponse<List<Requests.TicketIssue>>> GetTicketIssuesAsync(SelectRequest request, long ticketId, long issueId);
        Task<ActionResponse> SaveTicketIssueAsync(ActionRequest request, Requests.TicketIssue issue);
        Task<SelectResponse<HelpSetting>> GetHelpSettingAsync(SelectRequest request);
        Task<ListResponse<Dictionary<string, List<TicketIssue>>>> GetTicketIssueDictAsync();
        Task<ListResponse<List<T>>> GetSelectAsync<T>(SelectRequest request) where T : new();
        Task<ListResponse<List<TicketIssue>>> GetTicketIssueSelectAsync(SelectRequest request);
        Task<ListResponse<List<Admin>>> GetAdminsAsync();
        Task<ListResponse<List<HelpSetting>>> GetHelpSettingsAsync(SelectRequest request);
        Task<ListResponse<List<TicketGroup>>> GetTicketGroupAsync(SelectRequest request);
    }

    /// <summary>Queues, issues, help settings and knowledge mappings of the support module.</summary>
    public partial class SupportManager
    {
        private const string Groups = "select ticketgroupid as id, groupname as name, queuetype, parentgroupid as group, statusid as status, " +
            "array(select userid from bizgazesupport_ticketgroupusers u where u.ticketgroupid = g.ticketgroupid) as users from bizgazesupport_ticketgroups g";
        private const string Issues = "select issueid as id, issueid as ticketissueid, issuename as name, code, groupcode, parentid, appid, ticketimpactid, stagestatusid, tickettypeid, " +
            "ticketcategoryid, problemdescriptionid, diagnosticsmessage from bizgazesupport_issues";

        public ISupportManager WithUser(long userId) => this;

        public async Task<SelectResponse<List<QueueGroup>>> SelectTicketGroupsAsync(SelectRequest request) => Rows.All(await Db.QueryAsync<QueueGroup>(request, Groups, request.Filter()));

        public async Task<SelectResponse<List<CategoryGroup>>> SelectCategoryGroupsAsync(SelectRequest request) =>
            Rows.All(await Db.QueryAsync<CategoryGroup>(request, "select type, category, groupid as group from bizgazesupport_categorygroups", request.Filter()));

        public async Task<SelectResponse<List<TicketIssue>>> SelectTicketIssuesAsync(SelectRequest request) => Rows.All(await Db.QueryAsync<TicketIssue>(request, Issues, request.Filter(), "order by id"));

        /// <summary>Starts an issue on the ticket (the issue given in FormValues); answers the issue with its diagnostics.</summary>
        public async Task<ActionResponse> ExecuteUserRoleActionAsync(ActionRequest request, long ticketId)
        {
            var issue = (TicketIssue)request.Parameters.FormValues;
            await SaveTicketIssueAsync(request, new Requests.TicketIssue { TicketId = ticketId, IssueId = issue.TicketIssueID });
            var rows = await Db.QueryAsync<TicketIssue>(request, Issues, Exp.Eq("id", issue.TicketIssueID));
            return new ActionResponse { Message = "Issue started", Additional = rows.FirstOrDefault() };
        }

        /// <summary>Maps the knowledge articles of the ticket's issues to the ticket; answers the first mapping.</summary>
        public async Task<ActionResponse> ExecuteTicketGroupActionAsync(ActionRequest request, long ticketId)
        {
            const string q = "select m.articleid, m.isactive from bizgazesupport_knowledgemappings m inner join bizgazesupport_ticketissues t on t.issueid = m.issueid where t.ticketid = @t";
            await Db.ExecuteAsync(request.Transaction, "insert into bizgazesupport_ticketarticles (ticketid, articleid) select @t, articleid from (" + q + ") a where isactive", new[] { new Parameter("t", ticketId) });
            var m = Db.Map<TicketIssueKnowledgArticleMapping>(await Db.TableAsync(request.Transaction, q + " order by m.mappingid", new[] { new Parameter("t", ticketId) }));
            return new ActionResponse { Message = "", Additional = m.FirstOrDefault() };
        }

        public async Task<SelectResponse<Issue>> GetIssueAsync(SelectRequest request, string name) =>
            Rows.One(await Db.QueryAsync<Issue>(request, "select issueid from bizgazesupport_issues where issuename = @n", null, "", new Parameter("n", name)), "Issue " + name);

        public async Task<SelectResponse<List<Requests.TicketIssue>>> GetTicketIssuesAsync(SelectRequest request, long ticketId, long issueId) =>
            Rows.All(await Db.QueryAsync<Requests.TicketIssue>(request, "select * from bizgazesupport_ticketissues where ticketid = @t and issueid = @i", null, "", new Parameter("t", ticketId), new Parameter("i", issueId)));

        public async Task<ActionResponse> SaveTicketIssueAsync(ActionRequest request, Requests.TicketIssue i) =>
            ActionResponse.CreateSuccessResponse("Success", await Db.ScalarAsync(request.Transaction,
                "insert into bizgazesupport_ticketissues (ticketid, issueid, installedappid, parentname, subname, supportsettingid, userrolekey) values (@t, @i, @a, @p, @s, @g, @u) returning ticketissueid",
                new[] { new Parameter("t", i.TicketId), new Parameter("i", i.IssueId), new Parameter("a", i.InstalledappId), new Parameter("p", i.TicketIssueParentName), new Parameter("s", i.TicketIssueSubName),
                        new Parameter("g", i.SupportSettingId), new Parameter("u", i.UserRoleKey) }));

        public async Task<SelectResponse<HelpSetting>> GetHelpSettingAsync(SelectRequest request)
        {
            var h = await Db.QueryAsync<HelpSetting>(request, "select * from bizgazesupport_helpsettings", null, "order by helpsettingid");
            return SelectResponse<HelpSetting>.CreateSuccessResponse("Success", h.FirstOrDefault(), h.Count);
        }

        public async Task<ListResponse<Dictionary<string, List<TicketIssue>>>> GetTicketIssueDictAsync() =>
            new ListResponse<Dictionary<string, List<TicketIssue>>>((await Db.QueryAsync<TicketIssue>(new SelectRequest(), Issues + " where groupcode is not null", null, "order by id"))
                .GroupBy(i => i.GroupCode).ToDictionary(g => g.Key, g => g.ToList()));

        public async Task<ListResponse<List<T>>> GetSelectAsync<T>(SelectRequest request) where T : new() => new ListResponse<List<T>>((await GetListAsync<T>(request)).Result);

        public async Task<ListResponse<List<TicketIssue>>> GetTicketIssueSelectAsync(SelectRequest request) =>
            new ListResponse<List<TicketIssue>>(await Db.QueryAsync<TicketIssue>(request, Issues.Replace(" code,", " groupcode as code,"), request.Filter(), "order by id"));

        public async Task<ListResponse<List<Admin>>> GetAdminsAsync() =>
            new ListResponse<List<Admin>>(await Db.QueryAsync<Admin>(new SelectRequest(), "select roleid as id from unibasepermissions_roles where isadmin"));

        public async Task<ListResponse<List<HelpSetting>>> GetHelpSettingsAsync(SelectRequest request) =>
            new ListResponse<List<HelpSetting>>(await Db.QueryAsync<HelpSetting>(request, "select * from bizgazesupport_helpsettings", null, "order by helpsettingid"));

        public async Task<ListResponse<List<TicketGroup>>> GetTicketGroupAsync(SelectRequest request) =>
            new ListResponse<List<TicketGroup>>((await GetListAsync<TicketGroup>(SelectRequestFor(request, "wireid", request.WireId))).Result);

        private static SelectRequest SelectRequestFor(SelectRequest request, string column, object value)
        {
            var r = SelectRequest.FromRequest(request);
            r.Filter(request.Filter() & Exp.Eq(column, value));
            return r;
        }
    }
}

namespace Bizgaze.CRM.Contacts.Infos
{
    public partial class Contact
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public long ParentId { get; set; }
        public bool IsFromDefaultPortal { get; set; }
        public long WireId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }
    public enum ContactType { Organization = 1, Individual = 2 }
    public class ContactSummary { public long Id { get; set; } public string DisplayName { get; set; } public string EmptyOrganization { get; set; } public string EmptyOwner { get; set; } public string ContactEmails { get; set; } public string ContactNumbers { get; set; } }
}

namespace Bizgaze.CRM.Contacts.Managers
{
    using Bizgaze.CRM.Contacts.Infos;

    public partial interface IContactManager
    {
        Task<SelectResponse<List<ContactSummary>>> SelectContactsAsync(SelectRequest request);
        Task<ActionResponse> ExecuteContactActionAsync(ActionRequest request, long contactId);
        Task<string> GenerateSeriesAsync(ActionRequest request, long installedAppId);
        Task<ListResponse<List<Contact>>> GetIndividualContactParentsAsync(long accountId, long userId, long appId);
        Task<ListResponse<List<Contact>>> GetContactsAsync(SelectRequest request);
    }

    public partial class ContactManager
    {
        private const string People = "select c.contactid as id, c.contactid as wireid, c.contactname as name, c.contactname as firstname, '' as lastname, c.userid, c.contactname as displayname";

        public async Task<SelectResponse<List<ContactSummary>>> SelectContactsAsync(SelectRequest request) =>
            Rows.All(await Db.QueryAsync<ContactSummary>(request, People + ", (select string_agg(emailaddress, ',' order by contactemailid) from bizgazecrm_contactemails e where e.contactid = c.contactid) as contactemails, " +
                "(select string_agg(phonenumber, ',' order by contactnumberid) from bizgazecrm_contactnumbers n where n.contactid = c.contactid) as contactnumbers from bizgazecrm_contacts c", request.Filter()));

        /// <summary>Updates the contact's mail and phone number: the form's values become its defaults, added where new.</summary>
        public async Task<ActionResponse> ExecuteContactActionAsync(ActionRequest request, long contactId)
        {
            if ((await GetContactAsync(SelectRequest.FromRequest(request), contactId)).Result == null)
                return ActionResponse.CreateErrorResponse("404", "Contact " + contactId + " doesn't exist");
            var v = request.Parameters.FormValues as IDictionary<string, object> ?? new Dictionary<string, object>();
            foreach (var (table, column, key) in new[] { ("bizgazecrm_contactemails", "emailaddress", "defaultemailid"), ("bizgazecrm_contactnumbers", "phonenumber", "defaultnumberid") })
                if (v.TryGetValue(column, out var value) && !string.IsNullOrEmpty(Convert.ToString(value)))
                    await Db.ExecuteAsync(request.Transaction, "with f as (select " + table.Substring(11, table.Length - 12) + "id as id from " + table + " where contactid = @c and " + column + " = @v), " +
                        "n as (insert into " + table + " (contactid, " + column + ") select @c, @v where not exists (select 1 from f) returning " + table.Substring(11, table.Length - 12) + "id as id) " +
                        "update bizgazecrm_contacts set " + key + " = (select id from f union all select id from n limit 1) where contactid = @c", new[] { new Parameter("c", contactId), new Parameter("v", Convert.ToString(value)) });
            return ActionResponse.CreateSuccessResponse("Contact updated");
        }

        public async Task<string> GenerateSeriesAsync(ActionRequest request, long installedAppId) =>
            (string)await Db.ScalarAsync(request.Transaction, "update unibase_series set nextnumber = nextnumber + 1 where seriesid = (select min(seriesid) from unibase_series where installedappid = @a) returning coalesce(prefix, '') || (nextnumber - 1)",
                new[] { new Parameter("a", installedAppId) }) ?? "";

        public async Task<ListResponse<List<Contact>>> GetIndividualContactParentsAsync(long accountId, long userId, long appId) =>
            new ListResponse<List<Contact>>(await Db.QueryAsync<Contact>(new SelectRequest(), People + ", p.parentid, p.isfromdefaultportal from bizgazecrm_contactparents p inner join bizgazecrm_contacts c on c.contactid = p.contactid where p.userid = @u",
                null, "order by id", new Parameter("u", userId)));

        public async Task<ListResponse<List<Contact>>> GetContactsAsync(SelectRequest request) =>
            new ListResponse<List<Contact>>(await Db.QueryAsync<Contact>(request, People + " from bizgazecrm_contacts c", request.Filter(), "order by id"));
    }
}

namespace Unibase.Platform.Apps.Infos
{
    public class StageStatus { public long StageId { get; set; } public long StatusId { get; set; } public string StageStatusName { get; set; } }
    public class Workflow { public long Id { get; set; } public string Name { get; set; } public string Code { get; set; } public string Description { get; set; } }
    public class AppTitle { public string Name { get; set; } }
    public class InstalledApp { public long WireId { get; set; } public string AppKey { get; set; } public AppTitle App { get; set; } }
    public class StateCategory { public long Id { get; set; } public string Name { get; set; } }
}

namespace Unibase.Platform.Apps.Managers
{
    using Unibase.Platform.Apps.Infos;

    public partial interface IAppManager
    {
        Task<SelectResponse<App>> GetInstalledAppAsync(SelectRequest request, long installedAppId);
        Task<ListResponse<List<InstalledApp>>> GetInstalledAppsByUserRoleAsync(SelectRequest request);
        Task<ListResponse<List<StageStatus>>> GetAppWorkflowsNameAsync(SelectRequest request);
    }

    public partial interface IStageManager
    {
        Task<SelectResponse<StageStatus>> GeStageStatusByAppkeyAsync(SelectRequest request, long appKeyId, int refStatusId);
        Task<Workflow> GetByIdAsync(long stageId);
        Task<ListResponse<List<Stage>>> GetStagesAsync(SelectRequest request);
    }

    public interface IStateCategoryManager { Task<ListResponse<List<StateCategory>>> GetSelectAsync(int page, object options, string search, string stateIds); }

    public partial class AppManager
    {
        public async Task<SelectResponse<App>> GetInstalledAppAsync(SelectRequest request, long installedAppId) =>
            Rows.One(await Db.QueryAsync<App>(request, "select * from unibase_apps where installedappid = @a", null, "", new Parameter("a", installedAppId)), "App " + installedAppId);

        public async Task<ListResponse<List<InstalledApp>>> GetInstalledAppsByUserRoleAsync(SelectRequest request) =>
            new ListResponse<List<InstalledApp>>((await Db.QueryAsync<Dictionary<string, object>>(request, "select installedappid as wireid, appkeyid::text as appkey, apptitle from unibase_apps", request.Filter(), "order by wireid"))
                .Select(r => new InstalledApp { WireId = Convert.ToInt64(r["wireid"]), AppKey = (string)r["appkey"], App = new AppTitle { Name = (string)r["apptitle"] } }).ToList());

        public async Task<ListResponse<List<StageStatus>>> GetAppWorkflowsNameAsync(SelectRequest request) =>
            new ListResponse<List<StageStatus>>(await Db.QueryAsync<StageStatus>(request, "select stageid, case when isactive = '1' then 1 else 0 end as statusid from unibase_stages where installedappid = @a", null, "order by stageid",
                new Parameter("a", Unibase.Platform.Host.PluginHost.Identity().GetSetting("AppId").SettingValue ?? "0")));
    }

    public partial class StageManager : IStateCategoryManager
    {
        public async Task<SelectResponse<StageStatus>> GeStageStatusByAppkeyAsync(SelectRequest request, long appKeyId, int refStatusId) =>
            Rows.One(await Db.QueryAsync<StageStatus>(request, "select s.stageid, ss.stagestatusname from unibase_stages s inner join unibase_stagestatus ss on ss.stagestatusid = s.stagestatusid " +
                "inner join unibase_apps a on a.installedappid = s.installedappid where a.appkeyid = @k and ss.refstatusid = @r", null, "order by stageid", new Parameter("k", appKeyId), new Parameter("r", refStatusId)), "Stage status " + refStatusId);

        public async Task<Workflow> GetByIdAsync(long stageId) =>
            (await Db.QueryAsync<Workflow>(new SelectRequest(), "select stageid as id, stagename as name, stagename as code, stagename as description from unibase_stages where stageid = @s", null, "", new Parameter("s", stageId))).FirstOrDefault();

        public async Task<ListResponse<List<Stage>>> GetStagesAsync(SelectRequest request) =>
            new ListResponse<List<Stage>>(await Db.QueryAsync<Stage>(request, "select * from unibase_stages", request.Filter(), "order by stageid"));

        public async Task<ListResponse<List<StateCategory>>> GetSelectAsync(int page, object options, string search, string stateIds) =>
            new ListResponse<List<StateCategory>>(await Db.QueryAsync<StateCategory>(new SelectRequest(), "select statecategoryid as id, name from unibase_statecategories where statecategoryid::text = any(string_to_array(@s, ','))",
                null, "order by id", new Parameter("s", stateIds ?? "")));
    }
}

namespace Unibase.Platform.Membership.Requests
{
    public class UserRole { public long UserId { get; set; } public long RoleId { get; set; } public bool IsSysGenerated { get; set; } }
}

namespace Unibase.Platform.Membership.Managers
{
    using Unibase.Platform.Membership.Requests;
    public class RoleRow { public long Id { get; set; } public long RoleId { get; set; } public long WireId { get; set; } }

    public partial interface IIdentityManager
    {
        Task<ActionResponse> AddRoleToUserAsync(ActionRequest request, UserRole role);
        Task<ListResponse<List<RoleRow>>> GetUserContactsAsync(long userId, long appId);
        Task<ListResponse<List<RoleRow>>> GetUserRoleMappingAsync(long userId, long appId);
        Task<ListResponse<List<RoleRow>>> GetUserRolesAsync(SelectRequest request);
    }

    public partial class MembershipManager
    {
        public async Task<ActionResponse> AddRoleToUserAsync(ActionRequest request, UserRole role) =>
            ActionResponse.CreateSuccessResponse("Success", await Db.ScalarAsync(request.Transaction, "insert into unibasepermissions_userroles (userid, roleid) values (@u, @r) returning userroleid",
                new[] { new Parameter("u", role.UserId), new Parameter("r", role.RoleId) }));

        /// <summary>The user's own contact and the contacts whose user it is.</summary>
        public async Task<ListResponse<List<RoleRow>>> GetUserContactsAsync(long userId, long appId) =>
            new ListResponse<List<RoleRow>>(await Db.QueryAsync<RoleRow>(new SelectRequest(), "select contactid as id from bizgazecrm_contacts where userid = @u or contactid = @u", null, "order by id", new Parameter("u", userId)));

        public async Task<ListResponse<List<RoleRow>>> GetUserRoleMappingAsync(long userId, long appId) =>
            new ListResponse<List<RoleRow>>(await Db.QueryAsync<RoleRow>(new SelectRequest(), "select roleid from unibasepermissions_userroles where userid = @u", null, "", new Parameter("u", userId)));

        public async Task<ListResponse<List<RoleRow>>> GetUserRolesAsync(SelectRequest request) =>
            new ListResponse<List<RoleRow>>(await Db.QueryAsync<RoleRow>(request, "select roleid as wireid, roleid, rolename as name from unibasepermissions_roles", request.Filter(), "order by roleid"));
    }
}

namespace Unibase.Platform.Forms.Requests
{
    public enum SortDirections { Ascending, Descending }
    public class Sort { public string Key { get; set; } public SortDirections Direction { get; set; } }
    public class TagItem { public long RefId { get; set; } public long TagId { get; set; } }
}

namespace Unibase.Platform.Forms.Managers
{
    using Unibase.Platform.Forms.Requests;
    public class TagName { public string Name { get; set; } }
    public class GroupWiseTags { public ListResponse<List<TagName>> Tags { get; set; } }

    public partial interface ITagManager
    {
        Task<ActionResponse> SaveTagItemAsync(ActionRequest request, TagItem item);
        Task<ActionResponse> SaveGroupWiseTagAsync(ActionRequest request, long lobId, long refId);
        Task<ListResponse<GroupWiseTags>> GetGroupWiseTagsAsync(SelectRequest categoryRequest, SelectRequest tagRequest);
    }

    public partial class TagManager
    {
        public async Task<ActionResponse> SaveTagItemAsync(ActionRequest request, TagItem item) =>
            ActionResponse.CreateSuccessResponse("Success", await Db.ScalarAsync(request.Transaction, "insert into unibasecmn_tagitems (tagid, refid) values (@t, @r) returning tagitemid",
                new[] { new Parameter("t", item.TagId), new Parameter("r", item.RefId) }));

        public async Task<ActionResponse> SaveGroupWiseTagAsync(ActionRequest request, long lobId, long refId) =>
            ActionResponse.CreateSuccessResponse("Success", await Db.ScalarAsync(request.Transaction, "insert into unibasecmn_groupwisetags (refid, taggroupid) select @r, taggroupid from bizgazecmn_lobs where lobid = @l returning groupwisetagid",
                new[] { new Parameter("r", refId), new Parameter("l", lobId) }));

        /// <summary>Tag names of the tag request's filter (on the tag and its category), by name, at most Take.</summary>
        public async Task<ListResponse<GroupWiseTags>> GetGroupWiseTagsAsync(SelectRequest categoryRequest, SelectRequest tagRequest) =>
            new ListResponse<GroupWiseTags>(new GroupWiseTags { Tags = new ListResponse<List<TagName>>(await Db.QueryAsync<TagName>(tagRequest,
                "select t.tagname as name, c.appid, c.entityname from unibasecmn_tags t inner join unibasecmn_tagcategories c on c.tagcategoryid = t.tagcategoryid", tagRequest.Filter(),
                "order by name")) });
    }
}
