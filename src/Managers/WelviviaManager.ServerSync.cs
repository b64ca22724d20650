/*
 * Syncs the stages of a cluster's servers with the state of their virtual machines.
 * ServersSyncStatusAsync loads the cluster's servers and skips rows whose stage status has
 * refstatusid 5. For each server it gets the start, stop and error stages of its installed app
 * from _stageManager and chooses a target stage. When the target differs from the stored stage, it
 * calls UpdateServersAsync, which sends a ChangeStage request. Two select methods expose server
 * and location autocomplete by passing the search term to GetServerOptionsAsync and
 * GetBranchOptionsAsync.
 */
using Welvivia.Enums;
using Welvivia.Infos;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Unibase.Core.Helpers.AutoComplete;
using Unibase.Data;
using Unibase.Data.Expressions;
using Unibase.Data.Sql;
using Unibase.Platform.Apps.Infos;
using Unibase.Platform.Apps.Managers;
using Unibase.Platform.Data;
using Unibase.Platform.DataSources.Attributes;
using Unibase.Platform.Managers;
namespace Welvivia.Managers
{
    internal partial class WelviviaManager : BaseManager, IWelviviaManager
    {

        /// <summary>
        /// Walks every server of the cluster and moves it to its start, stop or error stage
        /// according to the machines in virtualMachines. It stops at the first failure, so
        /// servers handled earlier in the loop keep their new stage.
        /// </summary>
        public async Task<ActionResponse> ServersSyncStatusAsync(ActionRequest aRequest, List<VirtualMachine> virtualMachines, long clusterid, bool isError)
        {
            // One SelectRequest is built from the action request and reused for the server query
            // and for every stage lookup in the loop.
            var sRequest = SelectRequest.FromRequest(aRequest);
            Exp expcond = !Exp.Eq("st.refstatusid", 5) & Exp.Eq("c.clusterid", clusterid);
            Select query = new Select("bizgazewelvivia_servers hfs")
                   .Columns("hfs.servername,hfs.serverid,hfs.hostname,hfs.stageid,hfs.installedappid,hfs.versionguid")
                   .InnerJoin("bizgazewelvivia_clusters c", Exp.EqColumns("c.clusterid", "hfs.clusterid"))
                   .InnerJoin("unibase_stages s", Exp.EqColumns("s.stageid", "hfs.stageid"))
                   .InnerJoin("unibase_stagestatus st", Exp.EqColumns("st.stagestatusid", "s.stagestatusid"))
                   .Where(expcond);
            // The parameters come from the same query object under the default dialect, so they
            // match the placeholders that the Where expression generates.
            DataTable dt = await GetDataTableAsync(sRequest, query, query.GetParameters(SqlDialect.Default()));
            if (dt.Rows.Count > 0)
            {
                // Declared outside the loop; each server row starts from its own stored stage, so a
                // server with no matching node machines keeps its stage.
                long newStageId = 0;
                for (var i = 0; i < dt.Rows.Count; i++)
                {
                    // The host name is lowercased here, and the node names at 59 are lowercased
                    // too, so host matching ignores case. A row whose host name is empty,
                    // including a database null, which ToString turns into "", is skipped
                    // entirely: no stage lookup and no update.
                    var hostName = dt.Rows[i]["hostname"].ToString().ToLower();
                    if (!string.IsNullOrEmpty(hostName))
                    {
                        // Convert.ToInt64 on a string throws on empty or non-numeric text, so
                        // installedappid and stageid must hold numbers for the loop to continue.
                        var installedAppId = Convert.ToInt64(dt.Rows[i]["installedappid"].ToString());
                        var oldStageId = Convert.ToInt64(dt.Rows[i]["stageid"].ToString());
                        newStageId = oldStageId;
                        var versionGuid = dt.Rows[i]["versionguid"].ToString();
                        List<VirtualMachine> serversData;
                        // In error mode the machine list is taken as it is, with no filtering by
                        // host or type.
                        if (isError)
                        {
                            serversData = virtualMachines;
                        }
                        else
                        {
                            // Only machines of type node, compared without case, whose node name
                            // equals this row's host name count for this server.
                            serversData = virtualMachines.FindAll(x => x.type.ToLower() == ServerType.node.ToString().ToLower() && x.node.ToLower() == hostName);
                        }
                        // The stage fetched with 1 is the start stage. If it is missing, the whole
                        // sync ends with a 404, even in error mode.
                        SelectResponse<Stage> startStageInfo = await _stageManager.GetFirstStageAsync(sRequest, installedAppId, 1);
                        if (startStageInfo.Result == null)
                        {
                            return ActionResponse.CreateErrorResponse("404", startStageInfo.Message);
                        }
                        else
                        {
                            // The stage fetched with 2 is used as the stop stage and the one
                            // fetched with 4 as the error stage. The stop stage is always required,
                            // the error stage in error mode.
                            SelectResponse<Stage> stopStageInfo = await _stageManager.GetFirstStageAsync(sRequest, installedAppId, 2);
                            // The error stage is always fetched, but its result is checked only
                            // when isError is true.
                            SelectResponse<Stage> errorStageInfo = await _stageManager.GetFirstStageAsync(sRequest, installedAppId, 4);
                            if (stopStageInfo.Result == null)
                            {
                                return ActionResponse.CreateErrorResponse("404", stopStageInfo.Message);
                            }
                            if(isError)
                            {
                                if (errorStageInfo.Result == null)
                                {
                                    return ActionResponse.CreateErrorResponse("404", errorStageInfo.Message);
                                }
                                newStageId = errorStageInfo.Result.StageId;
                            }
                            else if (serversData != null && serversData.Count > 0)
                            {
                                // One online machine is enough to start the server, whatever the
                                // case of its status. If Find returns null, the ?. yields null, the
                                // test fails and the server goes to its stop stage.
                                if (serversData.Find(x => x.status.ToLower() ==
                                ServerStatus.Online.ToString().ToLower())?.status.ToLower() == ServerStatus.Online.ToString().ToLower())
                                {
                                    newStageId = startStageInfo.Result.StageId;
                                }
                                else
                                {
                                    newStageId = stopStageInfo.Result.StageId;
                                }
                            }
                           
                        }
                        // Example: a server stored at stage 12 has one Online machine, and the
                        // start stage is 7, so newStageId becomes 7 and a change from 12 to 7 is
                        // sent. A server with no matching machines outside error mode keeps 12, so
                        // no update is sent.
                        if (oldStageId != newStageId)
                        {
                            // UpdateServersAsync repeats the inequality test, so on this path it
                            // always goes into its change branch.
                            ActionResponse objResponse = await UpdateServersAsync(aRequest, oldStageId, newStageId, installedAppId, versionGuid);
                            if (objResponse.Status == ResponseStatus.Error)
                            {
                                // The message from the failed stage change is passed on, and the
                                // response is returned with code 404.
                                return ActionResponse.CreateErrorResponse("404", objResponse.Message);
                            }
                        }
                    }
                }
            }
            // Success is also returned when the query finds no rows or every row is skipped.
            return ActionResponse.CreateSuccessResponse("200", "Servers Status Syncing Success");
        }

        /// <summary>
        /// Wraps one stage transition of an installed app in a ChangeStage request. If the old and
        /// new stage ids are equal, it returns success without calling the stage manager.
        /// </summary>
        public async Task<ActionResponse> UpdateServersAsync(ActionRequest request, long oldStageId, long newStageId, long installedAppId, string versionGuid)
        {
            if (oldStageId != newStageId)
            {
                // The request carries the version guid and the old stage id together with the new
                // stage id, so ChangeStageAsync knows which transition is meant.
                var objStage = new Unibase.Platform.Apps.Requests.ChangeStage
                {
                    VersionGuid = versionGuid,
                    InstalledAppId = installedAppId,
                    OldStageId = oldStageId,
                    StageId = newStageId
                };
                var updResponse = await _stageManager.ChangeStageAsync(request, objStage);
                if (updResponse.Status == ResponseStatus.Error)
                {
                    return ActionResponse.CreateErrorResponse("404", updResponse.Message);
                }
                return ActionResponse.CreateSuccessResponse("200", "Stage Updated Successfully");

            }
            else
            {
                return ActionResponse.CreateSuccessResponse("200", "Having Same Stage ");
            }
        }

        /// <summary>
        /// Registered as a select method under the given unique name. The term is passed to
        /// GetServerOptionsAsync, which returns the matching server options.
        /// </summary>
        [SelectMethod(UniqueName = "galmelio_welvivia_servers_getserversautocomplete", ApiName = "Get Servers Autocomplete",
                     ModuleName = "machines", AppName = "hireserver", PackageName = "welvivia", MethodName = "serversautocomplete",
                     Description = "To Get Servers", ParamName1 = "term", ParamName2 = "authtoken")]
        public async Task<SelectResponse<List<Option>>> ServersAutoCompleteAsync(SelectRequest srequest, string term, string authtoken)
        {
            return await GetServerOptionsAsync(srequest, term);
        }
        /// <summary>
        /// Registered the same way for locations. The term goes to GetBranchOptionsAsync, which
        /// returns the matching options.
        /// </summary>
        [SelectMethod(UniqueName = "galmelio_welvivia_servers_getlocationsautocomplete", ApiName = "Get Locations Autocomplete",
                    ModuleName = "machines", AppName = "hireserver", PackageName = "welvivia", MethodName = "locationsautocomplete",
                    Description = "To Get locations", ParamName1 = "term", ParamName2 = "authtoken")]
        public async Task<SelectResponse<List<Option>>> LocationsAutoCompleteAsync(SelectRequest srequest, string term, string authtoken)
        {
            return await GetBranchOptionsAsync(srequest, term);
        }

    }
}
