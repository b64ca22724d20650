/*
 * Provides machine and firewall operations for the manager. An action updates a machine's
 * description and backup flag for one user. Lookups return firewalls and firewall rule trackers. A
 * NAT search calls an integration service and returns the position of the rule whose destination
 * holds a tracker's public IP and port. Two batch actions, meant for scheduled runs, re-run the
 * delete action on recently deleted machines and renew machines that are due and covered by their
 * owner's wallet, sending a reminder that lists the renewals that failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Dynamic;
using System.Text.Json;
using System.Security.Cryptography;
using Unibase.Platform.Managers;
using Unibase.Platform.Data;
using Unibase.Platform.DataSources.Attributes;
using Unibase.Platform.Common.Managers;
using Welvivia.Infos;
using Welvivia.Managers;
using Welvivia;
using Unibase.Data.Sql;
using Unibase.Data.Expressions;
using Microsoft.VisualBasic;
using Unibase;
using Unibase.Core;
using Unibase.Platform.Integrations.Requests;
using Unibase.Platform.Integrations.Managers;
using System.Security.Policy;
using System.Text.Encodings;
using System.Text.Encodings.Web;
using Unibase.Platform.Reminders.Managers;
using Unibase.Platform.Reminders.Requests;
using System.ComponentModel.DataAnnotations;

namespace Welvivia.Managers;

partial class WelviviaManager : BaseManager, IWelviviaManager
{
    [ActionMethod(
            ApiName = "Update machine description",
            AppName = "hireserver",
            Description = "To update machine description",
            UniqueName = "galmelio_welvivia_servers_updatemachinedescription",
            MethodName = "updatemachinedescription",
            ModuleName = "machines",
            PackageName = "welvivia"
            )]
    public async Task<ActionResponse> UpdateMachineDescriptionAsync(ActionRequest aRequest, ExpandoObject Obj)
    {
        // ExpandoObject implements IDictionary<string, object>, so the body is read by key. A
        // missing key throws KeyNotFoundException, a non-numeric id throws FormatException, and
        // Convert.ToBoolean accepts only "true" or "false" in any case, so "1" throws.
        IDictionary<string, object> body = Obj;
        var MachineId = Convert.ToInt64(body["machineid"].ToString());
        var UserId = Convert.ToInt64(body["userid"].ToString());
        var description = body["description"].ToString();
        var isBackupEnabled = Convert.ToBoolean(body["isbackupenabled"].ToString());

        // Both columns are always written together, so callers must send isbackupenabled even when
        // only the description changes.
        var values = new Dictionary<string,object>();
        values.Add("description",description);
        values.Add("isbackupenabled",isBackupEnabled);
        // Zero ids are rejected before any database work. Malformed ids have already thrown during
        // parsing and never reach this branch.
        if (MachineId != 0 && UserId != 0)
        {
            // Matching on both machineid and userid limits the update to a machine belonging to
            // the given user.
            var dmlQuery = new Update("bizgazewelvivia_machines").Values(values).Where(Exp.Eq("machineid", MachineId) & Exp.Eq("userid", UserId));
            var response = await _repository.ExecuteAsync(aRequest, dmlQuery);
            if (response.Status == ResponseStatus.Error)
            {
                return ActionResponse.CreateErrorResponse("404", response.Message);
            }            
        }       
        else
        {
            return ActionResponse.CreateErrorResponse("404", "Invalid machine id or user id");
        }
        return ActionResponse.CreateSuccessResponse("Machine description updated successfully");
    }

    public async Task<SelectResponse<List<Firewall>>> GetFirewallsAsync(SelectRequest srequest)
    {
        return await GetListAsync<Firewall>(srequest);
    }

    public async Task<SelectResponse<Firewall>> GetFirewallByFirewallIdAsync(SelectRequest srequest, long FirewallId)
    {
        // The caller's existing filter is ANDed with the id condition and written back into the
        // same request, so a reused request keeps this condition.
        Exp where = srequest.Filter() & Exp.Eq(Firewall.Property.FirewallId.ToString(), FirewallId);
        srequest.Filter(where);
        return await GetSingleAsync<Firewall>(srequest);
    }

    public async Task<SelectResponse<List<FirewallRuleTracker>>> GetFirewallRuleTrackerAsync(SelectRequest sRequest, long FirewallRuleId, long MachineId, string TrackerId)
    {
        // Both ids must be non-zero before the query runs.
        if (FirewallRuleId == 0 || MachineId == 0) { return SelectResponse<List<FirewallRuleTracker>>.CreateErrorResponse("404", "Invalid FirewallRule Id or Machine Id"); }
        else
        {
            Exp where = sRequest.Filter() & Exp.Eq("FirewallRuleId", FirewallRuleId) & Exp.Eq("MachineId", MachineId);
            sRequest.Filter(where);
            var firewallruletracker = await GetListAsync<FirewallRuleTracker>(sRequest);
            // Only a null result counts as not found. An empty list falls through to a success
            // response with a count of 0.
            if (firewallruletracker == null || firewallruletracker.Result == null) { return SelectResponse<List<FirewallRuleTracker>>.CreateErrorResponse("404", "No rule tracker found"); }

            return SelectResponse<List<FirewallRuleTracker>>.CreateSuccessResponse("Success", firewallruletracker.Result, firewallruletracker.Result.Count);
        }
    }

    public async Task<SelectResponse<string>> GetFirewallNatIndexAsync(SelectRequest sRequest, string url, string token, long RuleTrackerId)
    {
        if (RuleTrackerId == 0) { return SelectResponse<string>.CreateErrorResponse("404", "Invalid rule tracker id"); }
        else
        {
            // Unlike the firewall lookup, the caller's filter isn't combined here; the tracker id
            // is the only condition set.
            sRequest.Filter(Exp.Eq(FirewallRuleTracker.Property.FirewallRuleTrackerId.ToString(), RuleTrackerId));
            var fwRuleTrackerInfo = await GetSingleAsync<FirewallRuleTracker>(sRequest);
            if (fwRuleTrackerInfo.Result == null) { return SelectResponse<string>.CreateErrorResponse("404", "No rule tracker found"); }

            var actionReq = ActionRequest.FromRequest(sRequest);
            var rRequest = new Unibase.Platform.Integrations.Requests.ExecuteService();
            IDictionary<string, object> reqJson = new ExpandoObject();
            reqJson["token"] = token;
            reqJson["url"] = url;
            // The payload carries only the token and url. The service code passed below selects
            // which integration handles them.
            rRequest.PayLoad = reqJson as ExpandoObject;

            var datResponse = await _integrationManager.ExecuteRequestByServiceCodeAsync(actionReq,"pfsense_getnatrule", rRequest);
            if (datResponse.Result != null)
            {
                var result = datResponse.Result.ToString();
                // Values deserialize as JsonElement, whose ToString returns the raw JSON text of
                // the "data" array, which is then parsed again as a list of rule objects. A
                // response without "data" throws KeyNotFoundException.
                var jsonObj = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string,object>>(result);
                var rules = jsonObj["data"].ToString();
                var finalDataList = System.Text.Json.JsonSerializer.Deserialize<List<Dictionary<string,object>>>(rules);

                var indexValue = string.Empty;
                var matchIp = fwRuleTrackerInfo.Result.PublicIp;
                var matchPort = fwRuleTrackerInfo.Result.DestPort;
                // Takes the first rule that has a "destination" key (compared case-insensitively)
                // whose text contains both the tracker's public IP and its destination port. This
                // is substring containment, not equality.
                var index = finalDataList.FindIndex(x => x.Any(y => y.Key.ToString().ToLower() == "destination" && y.Value.ToString().Contains(matchIp) && y.Value.ToString().Contains(matchPort)));
                // FindIndex returns a zero-based position or -1. For example, a match on the third
                // rule gives "2", and no match gives an empty string, which is answered with
                // NoContent.
                indexValue = index >= 0 ? index.ToString() : string.Empty;
                if (string.IsNullOrEmpty(indexValue))
                {
                    return SelectResponse<string>.CreateErrorResponse(((int)ResponseCode.NoContent).ToString(), "Data not found in firewall");
                }

                return SelectResponse<string>.CreateSuccessResponse(((int)ResponseCode.OK).ToString(), indexValue, 0);
            }
            // A null integration result is reported together with the integration's own message
            // and code.
            return SelectResponse<string>.CreateErrorResponse("404", "Message : " + datResponse.Message + " , Code : " + datResponse.Code);

        }
    }

    [ActionMethod(
       ApiName = "Delete Machine In VM",
       AppName = "hireserver",
       Description = "To Delete Machine In VM",
       UniqueName = "galmelio_welvivia_servers_deletemachineinvm",
       MethodName = "deletemachineinvm",
       ModuleName = "machines",
       PackageName = "welvivia"
       )]
    public async Task<ActionResponse> DeleteMachineInVmAsync(ActionRequest aRequest)
    {
        var request = SelectRequest.FromRequest(aRequest);
        // Covers machines deleted within the last seven days in UTC. Run on the 10th, it includes
        // deletions from the 3rd onward.
        var dateTime = DateTime.UtcNow.AddDays(-7);
        request.Filter(Exp.Ge("DeletedDate", dateTime));
        var machineList = await GetMachinesAsync(request);
        string FailedMachines = string.Empty;
        if (machineList.Result != null) { 
            for (int i = 0; i <machineList.Result.Count; i++)
            {
                var machine = machineList.Result[i];
                // Machines are processed one at a time, each awaited before the next. A failure is
                // recorded but does not stop the loop.
                var response = await MachineActionAsync(aRequest, machine.MachineId, (int)Enums.MachineStatus.Delete, false);
                if (response.Status == ResponseStatus.Error) { 
                    // Each name is prefixed with " , ", so failures A and B give " , A , B".
                    FailedMachines = FailedMachines + " , " + machine.MachineName;
                }
            }
            if (!string.IsNullOrEmpty(FailedMachines)) { 
                // Partial failure is still returned as a success response with code "200", as is
                // an empty or null machine list.
                return ActionResponse.CreateSuccessResponse("200", "Machine Action failed machines " + FailedMachines);
            }
            return ActionResponse.CreateSuccessResponse("200", "Machine Action updated successfully");
        }
        return ActionResponse.CreateSuccessResponse("200", "Machine Action updated successfully"); ;
    }
    [ActionMethod(
       ApiName = "Machines DueDate",
       AppName = "hireserver",
       Description = "Machines DueDate Notification Service ",
       UniqueName = "galmelio_welvivia_servers_machinesduedate",
       MethodName = "machinesduedate",
       ModuleName = "machines",
       PackageName = "welvivia"
       )]
    public async Task<ActionResponse> MachinesDueDateAsync(ActionRequest request)
    {
        SelectRequest sRequest = SelectRequest.FromRequest(request);

        // Selects machines whose due date is at or before the current UTC time and no more than
        // ten days before it. A machine due on the 1st qualifies from the 1st through the 11th.
        Exp whereExp = Exp.LeC("timezone('utc', now())", "duedate + INTERVAL '+10 DAY'") & Exp.LeC("duedate", "timezone('utc', now())");
        // Renewal is only attempted when the owner's wallet holds at least the due amount.
        whereExp &= Exp.LeC("fm.dueamount", "w.walletvalue");
        // Machines whose stage status maps to the Delete status are excluded.
        whereExp &= !Exp.Eq("st.refstatusid", ((int)Enums.MachineStatus.Delete));
        // The wallet is joined through its contact id equal to the machine's user id. Tenure type,
        // stage and stage status are joined in to supply columns and the status filter.
        Select dbSelect = new Select("bizgazewelvivia_machines fm")
        .Columns("ftt.noofdays,fm.tenuretypeid,fm.duedate,w.walletvalue,fm.orderid,fm.userid,fm.dueamount,w.walletgroupid,(w.walletvalue-fm.dueamount) as updatedamount,(duedate::date-current_date) as duedays,fm.walletid,w.contactid,fm.userid,fm.machineid,fm.dueamount,fm.machinename,fm.noofblocks")
        .InnerJoin("unibasecmn_users u", Exp.EqColumns("fm.userid", "u.userid"))
        .InnerJoin("bizgazetransact_wallets w", Exp.EqColumns("w.contactid", "u.userid"))
        .InnerJoin("bizgazewelvivia_tenuretypes ftt", Exp.EqColumns("fm.tenuretypeid", "ftt.tenuretypeid"))
        .InnerJoin("unibase_stages us " , Exp.EqColumns("us.stageid", "fm.stageid"))
        .InnerJoin(" unibase_stagestatus st", Exp.EqColumns("st.stagestatusid", "us.stagestatusid "))
        .Where(whereExp);

        var Duedateinfo = await GetDataTableAsync(sRequest, dbSelect, dbSelect.GetParameters(SqlDialect.Default()));
        int machineRenewalErrorCount = 0;
        int machineRenewalSuccessCount = 0;
        if (Duedateinfo.Rows.Count > 0)
        {
            var machineIds = Duedateinfo.AsEnumerable().Select(row => Convert.ToInt64(row["machineid"])).ToList();
            // Each renewal is waited on synchronously, so they run one after another. ToList runs
            // them exactly once; without it, the two Where filters below would re-run every
            // renewal.
            var machineRenewalResult = machineIds.Select(MachineId => new { Machineid = MachineId, result = MachineRenewalAsync(request, MachineId).GetAwaiter().GetResult() }).ToList();
            // Statuses are compared by name. A result that is neither Success nor Error is counted
            // in neither total.
            var successMachineIdsList = machineRenewalResult.Where(x => x.result.Status.ToString() == ResponseStatus.Success.ToString()).ToList();
            var ErrorMachineIdsList = machineRenewalResult.Where(y => y.result.Status.ToString() == ResponseStatus.Error.ToString()).ToList();
            machineRenewalSuccessCount = successMachineIdsList.Count;
            machineRenewalErrorCount = ErrorMachineIdsList.Count;
            
            var ErrorMachines = ErrorMachineIdsList.Select(z=>z.Machineid).ToList();
            string ErrorMachineIds = string.Empty;
            if (machineRenewalErrorCount > 0) {
                // Failed machine ids are serialized as a JSON array such as [12,15] and placed in
                // the reminder message.
                ErrorMachineIds = System.Text.Json.JsonSerializer.Serialize(ErrorMachines);
                // The reminder is an open task reminder sent from the calling identity to itself.
                Reminder reminder = new()
                {
                    ReminderStatusId = (int)ReminderStatus.cd_open,
                    ReminderTypeId = (int)Reminder.ReminderType.cd_taskreminder,
                    FromUserId = request.Identity.UserId,
                    FromUserName = request.Identity.Name,
                    FromUnibaseId = request.Identity.UnibaseId,
                    Message = ErrorMachineIds.ToString()+ "  machinestage not updated",
                    Subject = $"Error Count : {machineRenewalErrorCount}",
                    ReminderDate = DateTime.UtcNow,
                    ToUserId = request.Identity.UserId,
                    ToUserName = request.Identity.Name
                };
                await _remindermanager.SendReminderAsync(request, reminder);
            }
            // Errors are reported inside a success response with code "200", along with both
            // counts and the failed ids.
            return ActionResponse.CreateSuccessResponse("200", $"Success Count : {machineRenewalSuccessCount}, Error Count : {machineRenewalErrorCount}  ,Error MachineIds: {ErrorMachineIds}");

        }
        // When no machine matches, an error response is returned, still carrying code "200".
        return ActionResponse.CreateErrorResponse("200", "Table data Not Found");
    }
}
