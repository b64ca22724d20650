/*
 * Deletes firewall groups given as a JSON list of ids in the request body's groupid field. For
 * each nonzero id it loads one row per assigned machine and rule. It removes each rule from that
 * machine's firewall through the integration manager, using a NAT port-forward delete for rule
 * type 1 and a plain rule delete otherwise, and clears the machine's group after each success.
 * Only when no row fails does it call a stored procedure to remove the group and its rules. The
 * first failure returns an error at once, leaving changes already made in place.
 */
using Bizgaze.Support.Managers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Unibase.Core;
using Unibase.Data;
using Unibase.Data.Expressions;
using Unibase.Data.Sql;
using Unibase.Platform;
using Unibase.Platform.Data;
using Unibase.Platform.DataSources.Attributes;
using Unibase.Platform.Integrations.Managers;
using Unibase.Platform.Integrations.Requests;
using Unibase.Platform.Managers;

namespace Welvivia.Managers
{
    internal partial class WelviviaManager : BaseManager, IWelviviaManager
    {
        [ActionMethod(
            ApiName = "Delete FirewallGroup",
            AppName = "hireserver",
            Description = "To Delete Firewall Group ",
            UniqueName = "galmelio_welvivia_servers_DeleteFirewallGroups",
            MethodName = "deletefirewallgroups",
            ModuleName = "machines",
            PackageName = "welvivia"
        )]
        public async Task<ActionResponse> DeleteFirewallGroupsAsync(ActionRequest aRequest, ExpandoObject Obj)
        {
            dynamic body = Obj;
            // groupid is turned to text and read as a JSON array of strings, for example
            // ["12","0"]; a value that is not an array, or an array of numbers, makes the
            // deserializer throw.
            dynamic objGroupIds = body.groupid.ToString();
            dynamic groupList = JsonSerializer.Deserialize(objGroupIds, typeof(List<string>));
            // One select request built from the action request is reused for every query and NAT
            // index lookup in the loops below.
            SelectRequest sRequest = SelectRequest.FromRequest(aRequest);
            // An empty list skips all work and still reports success.
            if (groupList.Count != 0)
            {
                for (int i = 0; i < groupList.Count; i++)
                {
                    // Ids equal to 0 are skipped without error, so with ["12","0"] only group 12
                    // is processed; a non-numeric string makes Convert.ToInt64 throw.
                    if (Convert.ToInt64(groupList[i]) != 0)
                    {
                        long groupId = Convert.ToInt64(groupList[i]);
                        // The left joins give one row per machine and rule, with the machine's
                        // tracker of that rule, so each tracker goes with its own rule's type.
                        // Machines with id 0 are excluded because 0 means unassigned.
                        Select machinesQuery = new Select("bizgazewelvivia_firewallgroups  fwg").LeftOuterJoin("bizgazewelvivia_firewallrules fwr", Exp.EqColumns("fwg.firewallgroupid", "fwr.firewallgroupid"))
                            .LeftOuterJoin("bizgazewelvivia_machines m", Exp.EqColumns("fwg.firewallgroupid", "m.firewallgroupid"))
                            .LeftOuterJoin("bizgazewelvivia_servers s", Exp.EqColumns("m.serverid", "s.serverid"))
                            .LeftOuterJoin("bizgazewelvivia_firewalls fw", Exp.EqColumns("fw.firewallid", "s.firewallid"))
                            .LeftOuterJoin("bizgazewelvivia_firewallruletrackers fwt", Exp.EqColumns("m.machineid", "fwt.machineid") & Exp.EqColumns("fwr.firewallruleid", "fwt.firewallruleid"))
                            .Columns("fwt.firewallruletrackerid,m.machineid,fw.apitoken,fw.firewallip,fwt.trackerid,fwr.ruletype")
                            .Where(Exp.Eq("fwg.firewallgroupid", groupId) & !Exp.Eq("m.machineid", 0));
                        DataTable machinesDt = await GetDataTableAsync(sRequest, machinesQuery, machinesQuery.GetParameters(SqlDialect.Default()));
                        // Starts false and is set true by any successful or skipped row; since a
                        // failed row returns, reaching the check below means no row failed.
                        bool isGroupDataDeleted = false;
                        // With no rows, for example a group with no machines, there is nothing to
                        // remove from firewalls and the group goes straight to deletion.
                        if (machinesDt != null && machinesDt.Rows.Count > 0)
                        {
                            for (int j = 0; j < machinesDt.Rows.Count; j++)
                            {
                                DataRow drRow = machinesDt.Rows[j];
                                long machineId = Convert.ToInt64(drRow["machineid"].ToString());
                                if (machineId != 0)
                                {
                                    ExecuteService executeService = new ExecuteService();
                                    dynamic deleteService = new ExpandoObject();
                                    deleteService.tracker = drRow["trackerid"].ToString();
                                    deleteService.token = drRow["apitoken"].ToString();
                                    deleteService.url = drRow["firewallip"].ToString();
                                    // A null rule type reads as an empty string and becomes 0, so
                                    // it takes the plain rule delete; a null tracker row id
                                    // likewise becomes 0.
                                    int ruleType = String.IsNullOrEmpty(drRow["ruletype"].ToString()) ? 0 : Convert.ToInt32(drRow["ruletype"].ToString());
                                    long firewallRuleTrackerId = String.IsNullOrEmpty(Convert.ToString(drRow["firewallruletrackerid"])) ? 0 : Convert.ToInt64(drRow["firewallruletrackerid"].ToString());
                                    executeService.PayLoad = deleteService as ExpandoObject;

                                    ActionResponse deleteResponse = new ActionResponse();
                                    // For NAT port-forward rules the stored tracker is not sent;
                                    // the NAT index is looked up from the firewall address, token
                                    // and tracker row id and put in place of the tracker.
                                    if (ruleType == 1)
                                    {
                                        SelectResponse<string> natIndex = await GetFirewallNatIndexAsync(sRequest, drRow["firewallip"].ToString(), drRow["apitoken"].ToString(), firewallRuleTrackerId);
                                        if (natIndex.Result == null)
                                        {
                                            // Returning here, or at either error below, leaves
                                            // earlier machines with their group cleared and
                                            // earlier groups deleted; nothing already done is
                                            // undone.
                                            return ActionResponse.CreateErrorResponse("404", natIndex.Message);
                                        }
                                        deleteService.tracker = natIndex.Result.ToString();
                                        deleteResponse = await _integrationManager.ExecuteRequestByServiceCodeAsync(aRequest, "pfsense_deletenatportforward", executeService);
                                    }
                                    else
                                    {
                                        deleteResponse = await _integrationManager.ExecuteRequestByServiceCodeAsync(aRequest, "pfsense_deleterule", executeService);
                                    }

                                    if (deleteResponse.Result != null)
                                    {
                                        dynamic integrateResponse = JsonSerializer.Deserialize<Dictionary<string, object>>(deleteResponse.Result.ToString());
                                        // The code is compared as text, so both a JSON number 200
                                        // and a string "200" count as success; a response without
                                        // a code key throws.
                                        string responseStatus = integrateResponse["code"].ToString();
                                        if (!String.IsNullOrEmpty(responseStatus) && responseStatus.Equals("200"))
                                        {
                                            // This runs once per row, so a machine with three
                                            // rules is updated three times, and if its second rule
                                            // fails its group id is already 0 while its remaining
                                            // rules stay on the firewall.
                                            Update machinesFirewallgroupUpdateQuery = new Update("bizgazewelvivia_machines m").Value("firewallgroupid", 0).Where(Exp.Eq("m.machineid", machineId));
                                            await _repository.ExecuteAsync(aRequest, machinesFirewallgroupUpdateQuery);
                                            isGroupDataDeleted = true;
                                        }
                                        else
                                        {
                                            return ActionResponse.CreateErrorResponse("404", "Firewall rule not deleted for machine " + machineId + ": " + deleteResponse.Message);
                                        }
                                    }
                                    else
                                    {
                                        return ActionResponse.CreateErrorResponse("404", "Firewall rule not deleted for machine " + machineId + ": " + deleteResponse.Message);
                                    }
                                }
                                else
                                {
                                    isGroupDataDeleted = true;
                                }
                            }
                        }
                        else
                        {
                            isGroupDataDeleted = true;
                        }
                        // The group is deleted once every machine row succeeded, or when it has
                        // no rows at all. A failed firewall call ends the request above with the
                        // group and its rules kept.
                        if (isGroupDataDeleted)
                        {
                            // Delete Firewall Group and rules.
                            List<Parameter> parameters = new List<Parameter>();
                            parameters.Add(new Parameter("p_firewallgroupid", groupId));
                            // This runs per group inside the loop, so groups earlier in the list
                            // are already gone if a later group fails.
                            await _repository.ExecuteProcedureAsync(aRequest, "proc_deletefirewallrules", parameters);
                        }

                    }
                }
            }
            // Success is reported when every group was deleted or skipped for an id of 0.
            return ActionResponse.CreateSuccessResponse("Firewall group deleted successfully", "");
        }
    }
}
