/*
 * Selects a host server with enough free cores, looks up public IPs, servers, clusters and
 * machines, and creates and configures machines. PickBestServerAsync totals the free cores of each
 * server at a location in one multi-join query, takes the first row and adds details from the
 * server record. SaveMachineAsync saves a dynamic form and reloads the saved machine.
 * ConfigMachineAsync then uses that machine's OS and cluster to call the configure and disk-extend
 * services and start the machine, and on several failure paths it sets the machine's stage to
 * failed before returning an error. The small lookups AND an id condition onto the incoming
 * request's filter, write it back onto that request, and fetch one record or a list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Dynamic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Welvivia.Infos;
using Welvivia.Requests;
using Unibase.Core.Helpers;
using Unibase.Data;
using Unibase.Data.Expressions;
using Unibase.Data.Sql;
using Unibase.Dependency;
using Unibase.Helpers;
using Unibase.Platform.DataSources.Attributes;
using Unibase.Platform.DataSources.Requests;
using Unibase.Platform.Data;
using Unibase.Platform.Forms.Infos;
using Unibase.Platform.Forms.Managers;
using Unibase.Platform.Forms.Requests;
using Unibase.Platform.Integrations.Managers;
using Unibase.Platform.Integrations.Requests;
using Unibase.Platform.Managers;
using System.Net.Mail;
using Unibase.Helpers.EmailHelper;
using Unibase.Helpers.FileHelper;
using Microsoft.Extensions.Configuration;
using SshKeyGenerator;
using Unibase.Core;
using Welvivia.Enums;

namespace Welvivia.Managers
{
    internal partial class WelviviaManager : BaseManager, IWelviviaManager
    {
        /// <summary>
        /// Returns at most one server, taken from the first row of the grouped query, with
        /// TotalRecords set to 1 even when no row matched and Result is null. Manual and bare-metal
        /// picks must name a ServerId, and the query is then pinned to that server. Automatic picks
        /// instead filter on free cores being at least NoOfCores.
        /// </summary>
        public async Task<SelectResponse<Server>> PickBestServerAsync(SelectRequest request,int NoOfCores, bool IsBareMetal, long ItemId, long LocationId, bool IsManual, long ServerId)
        {
            List<string> groupByColumns = new List<string>();
            Server server = null;
            // Each of these is a single comma-joined string, not one column per element, and the
            // SQL builder uses it as written. GroupBy must list every non-aggregated column
            // selected, which is why the bare-metal branch adds dci.itemid both here and to the
            // column list.
            groupByColumns.Add("st.serialno,sr.serverid,sr.hostname,sr.installedappid,sr.macaddress,ca.aliasname,shipbranchid");
            // availcores sums numberofcores minus allottedcores over the grouped rows, with
            // coalesce turning a null sum into 0. For example, one server row with 32 cores and 20
            // allotted gives availcores 12.
            string[] columnsArr = new string[] { "sr.macaddress,sr.serverid,sr.hostname,sr.installedappid,shipbranchid as branchid,coalesce(sum (sr.numberofcores-sr.allottedcores), 0)  as availcores,ca.aliasname as location" };
            if (IsManual || IsBareMetal)
            {
                // A zero id is rejected before any query runs, because the filter below adds the
                // server-id condition only for non-zero ids.
                if(ServerId == 0)
                {
                    return SelectResponse<Server>.CreateErrorResponse("404", "Server id can't be zero");

                }
            }
            

            Exp filter = request.Filter();
            if (IsBareMetal)
            {
                // Replaces the whole column string so that dci.itemid is selected for bare-metal
                // picks, which must match the grouping column added next.
                columnsArr[0] = "dci.itemid,sr.macaddress,sr.serverid,sr.hostname,sr.installedappid,shipbranchid as branchid,coalesce(sum (sr.numberofcores-sr.allottedcores), 0)  as availcores,ca.aliasname as location";
                groupByColumns.Add("dci.itemid");
            }
            var dcTypeIds = new long[] { 1 };
            var invalidStatuses = new long[] { 1, 5 }; // Not in (1, 5)
            // Restricts the query to the listed DC type and excludes the listed DC stage statuses.
            // The next line also requires the server's own stage status and the shipping branch
            // given as LocationId.
            filter = filter & Exp.In("DcTypeId", dcTypeIds) & !Exp.In("ss.RefStatusId", invalidStatuses);
            filter = filter & Exp.Eq("shipbranchid", LocationId) & Exp.Eq("srss.RefStatusId", 1);
            if (IsManual || IsBareMetal)
            {
                if (ServerId != 0)
                {
                    filter &= Exp.Eq("sr.serverid", ServerId);
                }
            }
            if (!IsBareMetal)
            {
                // Bare-metal picks skip the core check, so a bare-metal server qualifies whatever
                // its free cores.
                filter &= Exp.Ge("sr.availcores", NoOfCores);
            }
            Select select = new Select("bizgazetransact_dcitems dci")
                  .InnerJoin("bizgazetransact_dcs dcs", Exp.EqColumns("dcs.dcid", "dci.dcid"))
                  .InnerJoin("bizgazetransact_stocks st", Exp.EqColumns("dci.dcitemid", "st.inwarddcitemid"))
                  .InnerJoin("bizgazewelvivia_servers sr", Exp.EqColumns("st.stockid", "sr.stockid"))
                  .InnerJoin("unibase_stages stg", Exp.EqColumns("stg.stageid", "dcs.stageid"))
                  .InnerJoin("unibase_stagestatus ss", Exp.EqColumns("ss.stagestatusid", "stg.stagestatusid"))
                  .InnerJoin("unibase_stages srstage", Exp.EqColumns("sr.stageid", "srstage.stageid"))
                  .InnerJoin("unibase_stagestatus srss", Exp.EqColumns("srstage.stagestatusid", "srss.stagestatusid"))
                  .InnerJoin("bizgazecrm_contactaddress ca", Exp.EqColumns("dcs.shipbranchid", "ca.contactaddressid"))
                  .Columns(columnsArr)
                  .GroupBy(groupByColumns.ToArray())
                  .Where(filter)
                  .OrderBy("sr.availcores",true);
            // Only the first row is read below, so the ordering on sr.availcores decides which
            // server wins when several qualify.
            var dt = await GetDataTableAsync(request, select, select.GetParameters(SqlDialect.Default()));
            if (dt != null && dt.Rows.Count > 0)
            {
                DataRow dr = dt.Rows[0];
                var serverMacAddress = Convert.ToString(dr["macaddress"]);
                var serverId = Convert.ToInt64(dr["serverid"]);
                var installedAppId = Convert.ToInt64(dr["installedappid"]);
                var hostName = Convert.ToString(dr["hostname"]);
                var availCores = Convert.ToInt32(dr["availcores"]);
                // The server record supplies AllottedCores, ItemId, RAM and Storage, and each
                // falls back to 0 when the lookup finds nothing. That lookup narrows and writes
                // back the filter of this same request object.
                SelectResponse<Server> data = await GetServerByServerIdAsync(request,serverId);
                server =  new Server { ServerId = serverId, MacAddress = serverMacAddress, AvailCores = availCores, AllottedCores = data.Result == null ? 0 : data.Result.AllottedCores,ItemId = data.Result == null? 0 : data.Result.ItemId, InstalledAppId = installedAppId, HostName = hostName, RAM = data.Result == null ? 0 : data.Result.RAM, Storage = data.Result == null ? 0 : data.Result.Storage};
            }
            else
            {
                server = null;
            }
            SelectResponse<Server> response = new SelectResponse<Server> { Result = server, TotalRecords = 1 };
            return response;
        }
        public async Task<SelectResponse<PublicIP>> PickAvailablePublicIpAsync(SelectRequest srequest)
        {
           
            // Narrows the caller's filter to IPs whose status is Available and returns a single
            // match. The IP is not reserved here, so marking it used is left to the caller.
            var dataFilter = srequest.Filter() & Exp.Eq(PublicIP.Property.IpStatus.ToString(), (int)IPStatus.Available);
            srequest.Filter(dataFilter);
            return await GetSingleAsync<PublicIP>(srequest);
        }
        public async Task<SelectResponse<PublicIP>> GetPublicIpByIdAsync(SelectRequest srequest, long PublicIpId)
        {
           
            // Same pattern as the available-IP lookup, but keyed on the public IP id.
            var dataFilter = srequest.Filter() & Exp.Eq(PublicIP.Property.PublicIpId.ToString(), PublicIpId);
            srequest.Filter(dataFilter);
            return await GetSingleAsync<PublicIP>(srequest);
        }
        
        [ActionMethod(ApiName = "Save Machine", AppName = "hireserver", Description = "To Save Machines", UniqueName = "galmelio_welvivia_servers_savemachine", MethodName = "savemachine", ModuleName = "machines", PackageName = "welvivia")]
        public async Task<ActionResponse<Machine>> SaveMachineAsync(ActionRequest request, ExpandoObject Obj)
        {
            // existsFields is the same object as Obj, so the id overrides below reach the form
            // save. machineid and ippoolid are always overwritten with 0, while a caller's
            // serverid is kept and only defaults to 0 when absent.
            SelectRequest sRequest = SelectRequest.FromRequest(request);
            IDictionary<string, object> existsFields = Obj;
            existsFields["machineid"] = 0;
            if (!existsFields.ContainsKey("serverid"))
            {
                existsFields["serverid"] = 0;
            }
            existsFields["ippoolid"] = 0;
            SelectResponse<Form> formInfo = await _formManager.GetFormAsync(sRequest,"Bizgaze_WelviVia_Servers_Machines_App_Machines_CreateForm");
            if(formInfo.Result == null)
            {
                return ActionResponse<Machine>.CreateErrorResponse("404", "Form Info doesn't exists");
            }

            // The save result is taken as the new machine id and used to reload the full Machine
            // record. Any failure status is reported with the save's own message.
            ActionResponse saveResult = await _formManager.SaveDynamicFormAsync(request, formInfo.Result.FormId, Obj);

            if (saveResult.Status == ResponseStatus.Failure)
            {
                return ActionResponse<Machine>.CreateErrorResponse("404", saveResult.Message);
            }

            SelectResponse<Machine> machineData = await GetMachineByMachineIdAsync(sRequest,Convert.ToInt64(saveResult.Result));

            if (machineData.Result == null)
            {
                return ActionResponse<Machine>.CreateErrorResponse("404", "Machine Info doesn't exists");
            }

            return ActionResponse<Machine>.CreateSuccessResponse("Machine created successfully", machineData.Result);
        }

        [ActionMethod(ApiName = "Config Machine", AppName = "hireserver", Description = "Config Machine", UniqueName = "galmelio_welvivia_servers_configmachineservice", MethodName = "configmachine", ModuleName = "machines", PackageName = "welvivia", ParamName1 = "machineid")]
        public async Task<ActionResponse<Machine>> ConfigMachineAsync(ActionRequest request, long MachineId)
        {
            // sRequest gets its filter narrowed to this machine id by the machine lookup. The OS
            // and cluster lookups that follow therefore each build a fresh SelectRequest from the
            // action request.
            SelectRequest sRequest = SelectRequest.FromRequest(request);
            ActionResponse response = new ActionResponse();
            

            SelectResponse<Machine> machineInfo = await GetMachineByMachineIdAsync(sRequest, MachineId);

            if (machineInfo.Result == null)
            {
                return ActionResponse<Machine>.CreateErrorResponse("404", "Machine not found");
            }

            SelectResponse<Infos.OperatingSystem> osInfo = await GetOperatingSystemAsync(SelectRequest.FromRequest(request), machineInfo.Result.OsId);

            if(osInfo.Result == null)
            {
                return ActionResponse<Machine>.CreateErrorResponse("404", "Operating System Not found with Operating System ID:" + machineInfo.Result.OsId);
            }
            ExecuteService executeService;
            var marketPlaceId = machineInfo.Result.MarketPlaceId;
            IDictionary<string, object> updateService = new ExpandoObject();
            // if the machine is created from golden iamge
            if (marketPlaceId == 0)
            {

                updateService["vmid"] = machineInfo.Result.VMID.ToString();
                updateService["cores"] = (machineInfo.Result.NoOfBlocks * 2).ToString();
                updateService["memory"] = (machineInfo.Result.RAM).ToString();
                // Spaces are stripped from the VM name, so "Web Server 1" is sent as "WebServer1".
                updateService["name"] = machineInfo.Result.MachineName.Replace(" ", "");
                updateService["node"] = machineInfo.Result.HostName;
                updateService["ciuser"] = machineInfo.Result.UserName;
                updateService["cipassword"] = machineInfo.Result.Password;
                updateService["ipconfig0"] = "ip=" + machineInfo.Result.PrivateIp + "/" + machineInfo.Result.PrivateCIDRBlock + ",gw=" + machineInfo.Result.PrivateGateWayIp;
                updateService["ipconfig1"] = "ip=" + machineInfo.Result.PublicIp + "/" + machineInfo.Result.PublicCIDRBlock + ",gw=" + machineInfo.Result.PublicGateWayIp;
                
                if (!string.IsNullOrEmpty(machineInfo.Result.SSHKey))
                {
                    updateService["sshkeys"] = machineInfo.Result.SSHKey;
                }
            }
            else
            {
                updateService["vmid"] = machineInfo.Result.VMID.ToString();
                updateService["cores"] = (machineInfo.Result.NoOfBlocks).ToString();
                updateService["memory"] = (machineInfo.Result.RAM).ToString();
                updateService["name"] = machineInfo.Result.MachineName.Replace(" ", "");
                updateService["node"] = machineInfo.Result.HostName;
                // For VMID 105 this yields "user=win:snippets/105-cloudinit.yml".
                updateService["cicustom"] = "user=win:snippets/"+ machineInfo.Result.VMID + "-cloudinit.yml";
                if (!string.IsNullOrEmpty(machineInfo.Result.SSHKey))
                {
                    updateService["sshkeys"] = machineInfo.Result.SSHKey;
                }
            }
            // The cluster is found through the machine's server and branch. Its id becomes the
            // "location" parameter of both service calls that follow.
            SelectResponse<Cluster> clusterInfo = await GetClusterByMachineIdAsync(SelectRequest.FromRequest(request), MachineId);
            if (clusterInfo == null || clusterInfo.Result == null)
            {
                return ActionResponse<Machine>.CreateErrorResponse("404", "No cluster selected in server of current machine");
            }
            executeService = new ExecuteService();
            Dictionary<string, object> serviceParams = new Dictionary<string, object>();
            // Here the location is passed as a string, and the same dictionary is also serialized
            // into ParentResult for the integration call.
            serviceParams.Add("location",clusterInfo.Result.ClusterId.ToString());
            executeService.SetOptions = new SetApiOptions { Parameters = serviceParams };
            executeService.ParentResult = new List<object>();
            (executeService.ParentResult as List<object>).Add(JsonSerializer.Serialize(serviceParams));
            executeService.PayLoad = updateService as System.Dynamic.ExpandoObject;
            ActionResponse updateServiceResult = await _integrationManager.ExecuteRequestByServiceCodeAsync(request, "proxmoxdc_configvm", executeService);

            if (updateServiceResult.Status == ResponseStatus.Failure)
            {
                // A failed configure call marks the machine failed. If that stage update itself
                // fails, its message is returned instead of the service error.
                response = await UpdateMachineStageAsync(request, MachineId, (int)MachineStatus.Failed);
                if(response.Status == ResponseStatus.Failure)
                {
                    return ActionResponse<Machine>.CreateErrorResponse("404", response.Message);
                }
                return ActionResponse<Machine>.CreateErrorResponse("404", updateServiceResult.Message + " - in proxmoxdc_configvm");
            }
            else
            {
                // The configure call's result is expected to be a JSON object with an "exitstatus"
                // key; a missing or null one takes the empty-status branch, and any value other
                // than "OK" marks the machine failed with stage 11.
                string statusCode = JsonSerializer.Deserialize<Dictionary<string, object>>(updateServiceResult.Result.ToString()).GetValueOrDefault("exitstatus")?.ToString();
                if (!string.IsNullOrEmpty(statusCode))
                {
                    if (statusCode != "OK")
                    {
                        response = await UpdateMachineStageAsync(request, MachineId, (int)MachineStatus.Failed);
                        return ActionResponse<Machine>.CreateErrorResponse("404", updateServiceResult.Message + "- in restoration status");
                    }
                }
                else
                {
                    return ActionResponse<Machine>.CreateErrorResponse("404", "Exit status not found in restore result");
                }
            }
            // The disk is grown by the requested storage minus the OS image size. For example,
            // storage 100 and image size 20 give 80, sent as "+80G", while storage 20 and image
            // size 30 give -10 and abort with the machine marked failed. A difference of exactly 0
            // passes and sends "+0G".
            decimal Size = Convert.ToDecimal(machineInfo.Result.Storage) - osInfo.Result.ImageSize;
            if (Size < 0)
            {
                response = await UpdateMachineStageAsync(request, MachineId, (int)MachineStatus.Failed);
                if (response.Status == ResponseStatus.Failure)
                {
                    return ActionResponse<Machine>.CreateErrorResponse("404", response.Message);
                }
                return ActionResponse<Machine>.CreateErrorResponse("404","ImageSize can't be negative "+Size.ToString());
            }
            updateService = new ExpandoObject();
            updateService["node"] = machineInfo.Result.HostName;
            updateService["vmid"] = machineInfo.Result.VMID.ToString();
            updateService["size"] = "+" + (Convert.ToDecimal(machineInfo.Result.Storage) - osInfo.Result.ImageSize) + "G";
            executeService = new ExecuteService();
            executeService.PayLoad = updateService as System.Dynamic.ExpandoObject;
            Dictionary<string, object> param = new Dictionary<string, object>();
            // This call's location parameter is the raw ClusterId, whereas ParentResult carries
            // the serialized serviceParams from the configure call, whose location is the same
            // cluster id as a string.
            param.Add("location", clusterInfo.Result.ClusterId);
            executeService.SetOptions = new SetApiOptions { Parameters = param };
            executeService.ParentResult = new List<object>();
            (executeService.ParentResult as List<object>).Add(JsonSerializer.Serialize(serviceParams));
            updateServiceResult = await _integrationManager.ExecuteRequestByServiceCodeAsync(request, "proxmoxdc_extenddisk", executeService);

            if (updateServiceResult.Status == ResponseStatus.Failure)
            {
                response = await UpdateMachineStageAsync(request, MachineId, (int)MachineStatus.Failed);
                if (response.Status == ResponseStatus.Failure)
                {
                    return ActionResponse<Machine>.CreateErrorResponse("404", response.Message);
                }
                return ActionResponse<Machine>.CreateErrorResponse("404", updateServiceResult.Message + " - in proxmoxdc_extenddisk");
            }
            // The final step starts the machine through MachineActionAsync. On success it returns
            // the machine record read before configuration, so stage changes made in this method
            // do not show in it.
            response = await MachineActionAsync(request, MachineId, (int)MachineStatus.Start, false);
            if (response.Status == ResponseStatus.Failure)
            {
                return ActionResponse<Machine>.CreateErrorResponse("404", response.Message);
            }
            return ActionResponse<Machine>.CreateSuccessResponse("Machine configured successfully",machineInfo.Result);
        }
        public async Task<SelectResponse<List<Server>>> GetServersAsync(SelectRequest srequest)
        {
            // Returns servers matching the request's own filter, with no extra conditions.
            return await GetListAsync<Server>(srequest);
        }
        public async Task<SelectResponse<Cluster>> GetClusterByMachineIdAsync(SelectRequest sRequest, long MachineId)
        {
            
            // Both subqueries select from the machine row, so the cluster must match both the
            // machine's server id and its branch id.
            var dataFilter = sRequest.Filter() & Exp.InQuery(Cluster.Property.ServerId.ToString(), new Select("bizgazewelvivia_machines machine").Columns("machine.serverid").Where(Exp.Eq("machine.machineid", MachineId)));
            dataFilter &= Exp.InQuery(Cluster.Property.BranchId.ToString(), new Select("bizgazewelvivia_machines machine").Columns("machine.branchid").Where(Exp.Eq("machine.machineid", MachineId)));
            sRequest.Filter(dataFilter);
            return await GetSingleAsync<Cluster>(sRequest);
        }
        public async Task<SelectResponse<Cluster>> GetClusterByServerIdAsync(SelectRequest sRequest, long ServerId)
        {
            var dataFilter = sRequest.Filter() & Exp.Eq(Cluster.Property.ServerId.ToString(),ServerId);
            sRequest.Filter(dataFilter);
            return await GetSingleAsync<Cluster>(sRequest);
        }
        internal async Task<List<Cluster>> GetClustersByMachineIdsAsync(SelectRequest sRequest, long[] MachineIds)
        {
            // The machine-id list is applied through the left-joined m alias. Servers with no
            // machine therefore drop out, and each remaining row is one machine, so a cluster can
            // appear once per machine.
            var dataFilter = sRequest.Filter() & Exp.In("m.machineid",MachineIds) ;
            sRequest.Filter(dataFilter);
            
            Select select = new Select("bizgazewelvivia_clusters clu")
                  .InnerJoin("bizgazewelvivia_servers s", Exp.EqColumns("clu.clusterid", "s.clusterid"))
                  .InnerJoin("bizgazecrm_branches b", Exp.EqColumns("clu.branchid", "b.branchid"))
                  .LeftOuterJoin("bizgazewelvivia_machines m", Exp.EqColumns("s.serverid", "m.serverid"))
                  .Columns("clu.branchid,s.serverid,m.machineid,clu.clusterid")
                  .Where(dataFilter);
            var dt = await GetDataTableAsync(sRequest, select, select.GetParameters(SqlDialect.Default()));
            if (dt == null || dt.Rows.Count == 0)
            {
                // No matching rows gives null rather than an empty list, so callers must check for
                // null.
                return null;
            }
            // Rows are turned into JSON and deserialized into Cluster objects. Each column
            // (branchid, serverid, machineid, clusterid) fills the Cluster property whose name
            // matches it, and columns with no matching property are dropped.
            return Newtonsoft.Json.JsonConvert.DeserializeObject<List<Cluster>>(Newtonsoft.Json.JsonConvert.SerializeObject(dt.ToJson()));

        }
        public async Task<SelectResponse<Server>> GetServerByServerIdAsync(SelectRequest srequest, long ServerId)
        {
            // Like the other id lookups, this ANDs the id onto the caller's filter and stores the
            // result back on the same request before fetching a single server.
            var dataFilter = srequest.Filter() & Exp.Eq(Server.Property.ServerId.ToString(), ServerId);
            srequest.Filter(dataFilter);
            return await GetSingleAsync<Server>(srequest);
        }
        [SelectMethod(ApiName = "Get Machines", AppName = "hireserver", Description = "GetMachines", UniqueName = "galmelio_welvivia_servers_getmachines", MethodName = "getmachines", ModuleName = "machines", PackageName = "welvivia")]
        public async Task<SelectResponse<List<Machine>>> GetMachinesAsync(SelectRequest srequest)
        {
            // Returns machines matching the request's filter as given.
            return await GetListAsync<Machine>(srequest);
        }
        public async Task<SelectResponse<Machine>> GetMachineAsync(SelectRequest srequest, long MachineId)
        {
            // When MachineId is 0, the request's existing filter is replaced by machineid = 0
            // alone. Any other id is ANDed onto the existing filter, or used alone when the
            // request has none.
            var dataFilter = Exp.Eq("machineid", MachineId);
            if (MachineId != 0)
                dataFilter = (srequest.Filter() == null) ? dataFilter : (srequest.Filter() & dataFilter);
            srequest.Filter(dataFilter);
            return await GetSingleAsync<Machine>(srequest);
        }
        public async Task<SelectResponse<Machine>> GetMachineByMachineIdAsync(SelectRequest srequest, long MachineId)
        {
            // Unlike GetMachineAsync, this always ANDs onto whatever filter the request holds,
            // with no zero-id or null-filter branch.
            var dataFilter = srequest.Filter() ;
            dataFilter &= Exp.Eq(Machine.Property.MachineId.ToString(), MachineId);
            srequest.Filter(dataFilter);
            return await GetSingleAsync<Machine>(srequest);
        }
    }
   
}
