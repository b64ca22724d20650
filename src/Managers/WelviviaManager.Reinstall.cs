/*
 * Reinstalls a hosted machine by restoring an operating-system backup over its virtual machine,
 * then records the new operating system and marketplace choice, runs an optional custom cloud-init
 * script and reconfigures the machine. The reinstall steps run in a fixed order: check the machine
 * and OS rows, mark the machine as reinstalling, stop and delete it, start the restore through the
 * integration manager, poll the restore task until it stops, then update the database and
 * configure. Any step whose ActionResponse has Error status ends the flow early with a 404-coded
 * error response. The remaining methods are small lookups that build SQL selects with the Unibase
 * query builder and wrap the resulting DataTable or entity in a SelectResponse.
 */
using Bizgaze.Transact.Wallets.Infos;
using Welvivia.Enums;
using Welvivia.Infos;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Text.Json;
using System.Threading.Tasks;
using Unibase.Data.Expressions;
using Unibase.Data.Sql;
using Unibase.Platform.Data;
using Unibase.Platform.DataSources.Requests;
using Unibase.Platform.Integrations.Requests;
using Unibase.Platform.Managers;

namespace Welvivia.Managers
{
    internal partial class WelviviaManager : BaseManager, IWelviviaManager
    {
        /// <summary>
        /// The attribute exposes the method as a platform action; its three ParamName values list
        /// the same ids as the method's three long parameters, in the same order.
        /// </summary>
        [Unibase.Platform.DataSources.Attributes.ActionMethod(ApiName = "ReInstall Machine", MethodName = "reinstallmachine", ModuleName = "machines", PackageName = "welvivia", AppName = "hireserver", UniqueName = "bizgaze_welvivia_servers_reinstallmachine", Description = "To ReInstall Machine", ParamName1 = "machineid", ParamName2 = "osid", ParamName3 = "marketplaceid")]
        public async Task<ActionResponse> ReInstallMachineAsync(ActionRequest request, long MachineId, long OsId, long marketplaceid)
        {
            ActionResponse response = new ActionResponse();

            // This request is reused for the machine lookup and later for the marketplace query,
            // while the OS and cluster lookups each build a fresh SelectRequest from the action
            // request.
            SelectRequest sRequest = SelectRequest.FromRequest(request);
            
                SelectResponse<Machine> machineInfo = await GetMachineByMachineIdAsync(sRequest, MachineId);
                // A missing machine returns before any stage update, so nothing has been changed
                // yet.
                if (machineInfo.Result == null)
                {
                    return ActionResponse.CreateErrorResponse("404", "Machine info doesn't exists");
                }

                SelectResponse<OperatingSystem> osInfo = await GetOperatingSystemAsync(SelectRequest.FromRequest(request), OsId);
                if (osInfo.Result == null)
                {
                    return ActionResponse.CreateErrorResponse("404", "Can not find operating system info");
                }
                else
                {
                    // The file name becomes the archive field of the restore payload, so an OS row
                    // without one is rejected here, before the machine's stage is touched.
                    if (string.IsNullOrEmpty(osInfo.Result.OSFileName))
                    {
                        return ActionResponse.CreateErrorResponse("404", "Please update OS file name");
                    }
                }

                // Stage 8 is set before the two machine actions and the restore; a missing cluster
                // and every failure after the restore call set stage 11 instead, but failures of
                // actions 6 and 10 return with the machine left at stage 8.
                ActionResponse updateStage = await UpdateMachineStageAsync(request, MachineId, (int)MachineStatus.Reinstall);
                if (updateStage.Status == ResponseStatus.Error)
                {
                    return ActionResponse.CreateErrorResponse("404", updateStage.Message);
                }

                // The machine is stopped and then deleted, and both calls must succeed before the
                // cluster is looked up; the meaning of the final true argument lies in
                // MachineActionAsync.
                response = await MachineActionAsync(request, MachineId, (int)MachineStatus.Stop, true);
                if (response.Status == ResponseStatus.Error)
                {
                    return ActionResponse.CreateErrorResponse("404", response.Message);
                }

                response = await MachineActionAsync(request, MachineId, (int)MachineStatus.Delete, true);
                if (response.Status == ResponseStatus.Error)
                {
                    return ActionResponse.CreateErrorResponse("404", response.Message);
                }

                SelectResponse<Cluster> clusterInfo = await GetClusterByMachineIdAsync(SelectRequest.FromRequest(request), MachineId);
                // Both a null response and a null result count as no cluster, because the cluster
                // id is needed as the location of every later integration call.
                if (clusterInfo == null || clusterInfo.Result == null)
                {
                    await UpdateMachineStageAsync(request, MachineId, (int)MachineStatus.Failed);
                    return ActionResponse.CreateErrorResponse("404", "No cluster selected in server of current machine");
                }

                // The restore payload takes vmid and node from the machine row and archive from
                // the OS row. The cluster id goes into the SetOptions parameters and is also
                // serialized into ParentResult; for cluster id 3 that string is {"location":"3"}.
                ExecuteService fdcData = new ExecuteService();
                IDictionary<string, dynamic> restorePayLoad = new ExpandoObject();
                restorePayLoad["vmid"] = machineInfo.Result.VMID.ToString();
                restorePayLoad["node"] = machineInfo.Result.HostName.ToString();
                restorePayLoad["archive"] = osInfo.Result.OSFileName;
                fdcData.PayLoad = (ExpandoObject)restorePayLoad;

                Dictionary<string, dynamic> getPram = new Dictionary<string, dynamic>();
                getPram.Add("location", clusterInfo.Result.ClusterId.ToString());

                fdcData.SetOptions = new SetApiOptions { Parameters = getPram };
                fdcData.ParentResult = new List<dynamic>();
                fdcData.ParentResult.Add(JsonSerializer.Serialize(getPram));

                // The restore is started by service code, and the integration manager resolves the
                // code to the configured external call.
                ActionResponse updateServiceTasksResult = await _integrationManager.ExecuteRequestByServiceCodeAsync(request, "proxmoxdc_restorebackup", fdcData);

                // If the restore call fails, the machine is marked failed. If that stage update
                // also fails, its message is returned instead of the restore error.
                if (updateServiceTasksResult.Status == ResponseStatus.Error)
                {
                    ActionResponse updateMachineStage = await UpdateMachineStageAsync(request, machineInfo.Result.MachineId, (int)MachineStatus.Failed);
                    if (updateMachineStage.Status == ResponseStatus.Error)
                    {
                        return ActionResponse.CreateErrorResponse("404", updateMachineStage.Message + "- in failed stage updation at ReInstallMachineAsync method");
                    }
                    return ActionResponse.CreateErrorResponse("404", updateServiceTasksResult.Message + "- ReInstallMachineAsync method");
                }

                // The restore result is parsed as a JSON object and its data field is taken as the
                // task id; a body without data throws KeyNotFoundException, which this method does
                // not catch.
                var restoreBody = updateServiceTasksResult.Result.ToString();
                var taskId = JsonSerializer.Deserialize<Dictionary<string, dynamic>>(restoreBody)["data"].ToString();

                // The status query sends its parameters through GetOptions rather than SetOptions
                // and adds node and the task id to the location, so the task is looked up on the
                // node that holds the machine.
                ExecuteService fdcData2 = new ExecuteService();
                Dictionary<string, dynamic> getPram1 = new Dictionary<string, dynamic>();
                getPram1.Add("location", clusterInfo.Result.ClusterId.ToString());
                getPram1.Add("node", machineInfo.Result.HostName.ToString());
                getPram1.Add("data", taskId);

                fdcData2.GetOptions = new GetApiOptions { Parameters = getPram1 };
                fdcData2.ParentResult = new List<dynamic>();
                fdcData2.ParentResult.Add(JsonSerializer.Serialize(getPram1));

                ActionResponse updateServiceResult = await _integrationManager.ExecuteRequestByServiceCodeAsync(request, "proxmoxdc_gettaskstatusbyupid", fdcData2);
                // The restore task is still running right after the call that started it; its status
                // is asked again every second until it has stopped and carries its exit status.
                while (updateServiceResult.Status != ResponseStatus.Error && JsonSerializer.Deserialize<Dictionary<string, dynamic>>(updateServiceResult.Result.ToString())["status"].ToString() == "running")
                {
                    // The loop has no retry limit. It ends only when a status call returns Error
                    // or the status field holds something other than running, with a one-second
                    // wait between calls.
                    await Task.Delay(1000);
                    updateServiceResult = await _integrationManager.ExecuteRequestByServiceCodeAsync(request, "proxmoxdc_gettaskstatusbyupid", fdcData2);
                }

                // This check covers both the first status call and any poll inside the loop,
                // because updateServiceResult holds whichever call ran last.
                if (updateServiceResult.Status == ResponseStatus.Error)
                {
                    ActionResponse updateMachineStage = await UpdateMachineStageAsync(request, machineInfo.Result.MachineId, (int)MachineStatus.Failed);
                    if (updateMachineStage.Status == ResponseStatus.Error)
                    {
                        return ActionResponse.CreateErrorResponse("404", updateMachineStage.Message + "- in failed stage updation at ReInstallMachineAsync method");
                    }
                    return ActionResponse.CreateErrorResponse("404", updateServiceResult.Message + "- in restoration status at ReInstallMachineAsync method");
                }

                var statusBody = updateServiceResult.Result.ToString();
                // The status fields are deserialized as JsonElement values, so a null exitstatus
                // becomes an empty string and takes the branch below that returns without a stage
                // update.
                var exitStatus = JsonSerializer.Deserialize<Dictionary<string, dynamic>>(statusBody)["exitstatus"].ToString();


                if (!string.IsNullOrEmpty(exitStatus))
                {
                    // Only the exact text OK lets the reinstall continue. Any other exit text,
                    // such as an error string, marks the machine failed and returns.
                    if (exitStatus != "OK")
                    {
                        await UpdateMachineStageAsync(request, machineInfo.Result.MachineId, (int)MachineStatus.Failed);

                        return ActionResponse.CreateErrorResponse("404", updateServiceResult.Message + "- in restoration status");
                    }
                }
                else
                {
                    return ActionResponse.CreateErrorResponse("404", "Exit status not found in restore result");
                }

                // The new operating system and marketplace ids are written only once the restore
                // has finished, so an earlier failure leaves the machine row on its old image and
                // script; ConfigMachineAsync below reads the marketplace id back from the row.
                Dictionary<string, dynamic> updateMachine = new Dictionary<string, dynamic>();
                updateMachine.Add("operatingsystemid", OsId);
                updateMachine.Add("marketplaceid", marketplaceid);
                // Both ids are written in one update keyed on machineid, so a marketplaceid of 0
                // is also stored when no marketplace is chosen.
                Update updateBuilder = new Update("bizgazewelvivia_machines").Values(updateMachine).Where(Exp.Eq("machineid", MachineId));
                ActionResponse updatedResult = await _repository.ExecuteAsync(request, updateBuilder);
                if (updatedResult.Status == ResponseStatus.Error)
                {
                    return ActionResponse.CreateErrorResponse("404", "Failed to update operatingsystemid in machines");
                }

                // A marketplace id of 0 skips the cloud-init step and goes straight to
                // configuration.
                if (marketplaceid != 0)
                {
                    // The query keeps only the script column for use; a missing marketplace row
                    // returns an error after the machine row has already been updated.
                    Select marketBuilder = new Select("bizgazewelvivia_marketplace").Columns("marketplaceid,script").Where(Exp.Eq("marketplaceid", marketplaceid));
                    DataTable marketResult = await GetDataTableAsync(sRequest, marketBuilder, marketBuilder.GetParameters(SqlDialect.Default()));
                    if (marketResult.Rows.Count == 0)
                    {
                        return ActionResponse.CreateErrorResponse("404", "market place info doesnot exist");
                    }
                    // If the query somehow returned more than one row, only the first row's script
                    // would be used.
                    string script = marketResult.Rows[0]["script"].ToString();
                    // The cloud-init payload is built from the machine row read at the start. Its
                    // network, password and name fields are not touched by the update above, so
                    // they still match the stored row.
                    IDictionary<string, dynamic> cloudInitPayLoad = new ExpandoObject();
                    cloudInitPayLoad["vmid"] = machineInfo.Result.VMID;
                    cloudInitPayLoad["name"] = machineInfo.Result.MachineName;
                    cloudInitPayLoad["node"] = machineInfo.Result.HostName;
                    cloudInitPayLoad["cipassword"] = machineInfo.Result.Password;
                    cloudInitPayLoad["ipconfig0"] = machineInfo.Result.PrivateIp;
                    cloudInitPayLoad["ipconfig1"] = machineInfo.Result.PublicIp;
                    cloudInitPayLoad["privategatewayip"] = machineInfo.Result.PrivateGateWayIp;
                    cloudInitPayLoad["publicgatewayip"] = machineInfo.Result.PublicGateWayIp;
                    cloudInitPayLoad["customscript"] = script;
                    cloudInitPayLoad["machineid"] = machineInfo.Result.MachineId;
                    ExecuteService fdcData3 = new ExecuteService();
                    fdcData3.PayLoad = (ExpandoObject)cloudInitPayLoad;

                    // This is a second external call, made after the restore has ended with OK. A
                    // failure here marks the machine failed in the same way as a restore failure.
                    ActionResponse updateServiceCloudResult = await _integrationManager.ExecuteRequestByServiceCodeAsync(request, "customcloudinit_cloudinit", fdcData3);
                    if (updateServiceCloudResult.Status == ResponseStatus.Error)
                    {
                        ActionResponse updateMachineStage = await UpdateMachineStageAsync(request, machineInfo.Result.MachineId, (int)MachineStatus.Failed);
                        if (updateMachineStage.Status == ResponseStatus.Error)
                        {
                            return ActionResponse.CreateErrorResponse("404", updateMachineStage.Message);
                        }
                        return ActionResponse.CreateErrorResponse("404", updateServiceCloudResult.Message + " - in customcloudinit");
                    }
                }

                // Configuration runs whether or not cloud-init ran, and the machine it returns
                // becomes the result of the successful response.
                ActionResponse<Machine> configResult = await ConfigMachineAsync(request, MachineId);
                if (configResult.Status == ResponseStatus.Error)
                {
                    return ActionResponse.CreateErrorResponse("404", configResult.Message);
                }

                return ActionResponse.CreateSuccessResponse("200", configResult.Result);
        }
        /// <summary>
        /// Starts the same way as ReInstallMachineAsync, but it skips the OS row check and
        /// re-creates the machine through SaveMachineAsync. It then asks once for the status of the
        /// task id that the save returned before it configures the machine.
        /// </summary>
        public async Task<ActionResponse> ReInstallMachineAsync_old(ActionRequest request, long MachineId, long OsId)
        {
            ActionResponse response = new ActionResponse();
            

            SelectRequest sRequest = SelectRequest.FromRequest(request);

            
                
                SelectResponse<Machine> machineInfo = await GetMachineByMachineIdAsync(sRequest, MachineId);
                if (machineInfo.Result == null)
                {
                    return ActionResponse.CreateErrorResponse("404", "Machine info doesn't exists");
                }

                
                ActionResponse updateStage = await UpdateMachineStageAsync(request, MachineId, (int)MachineStatus.Reinstall);
                if (updateStage.Status == ResponseStatus.Error)
                {
                    return ActionResponse.CreateErrorResponse("404", updateStage.Message);
                }

                response = await MachineActionAsync(request, MachineId, (int)MachineStatus.Stop, true);
                if (response.Status == ResponseStatus.Error)
                {
                    return ActionResponse.CreateErrorResponse("404", response.Message);
                }

                response = await MachineActionAsync(request, MachineId, (int)MachineStatus.Delete, true);
                if (response.Status == ResponseStatus.Error)
                {
                    return ActionResponse.CreateErrorResponse("404", response.Message);
                }

                // The payload repeats the machine row with the requested OS id, sets ismanual
                // false and isreinstall true, and keeps the existing vmid and blockid so
                // SaveMachineAsync rebuilds the same virtual machine.
                IDictionary<string, dynamic> postData1 = new ExpandoObject();
                postData1["machineid"] = MachineId;
                postData1["machinename"] = machineInfo.Result.MachineName;
                postData1["noofblocks"] = machineInfo.Result.NoOfBlocks;
                postData1["itemid"] = machineInfo.Result.ItemId;
                postData1["branchid"] = machineInfo.Result.BranchId;
                postData1["operatingsystemid"] = OsId;
                postData1["ippoolid"] = machineInfo.Result.IpPoolId;
                postData1["ippoolid"] = machineInfo.Result.PublicIpId;
                postData1["serverid"] = machineInfo.Result.ServerId;
                postData1["userid"] = machineInfo.Result.UserId;
                postData1["ismanual"] = false;
                postData1["isreinstall"] = true;
                postData1["vmid"] = machineInfo.Result.VMID;
                postData1["blockid"] = machineInfo.Result.BlockId;
                ActionResponse<Machine> res = await SaveMachineAsync( request, (ExpandoObject)postData1);
                if (res.Status == ResponseStatus.Error)
                {
                    return ActionResponse.CreateErrorResponse("404", res.Message);
                }

                
                    // In this method the status location is the branch id and the task id comes
                    // from the saved machine's ProxmoxTaskId. The status is asked only once, so a
                    // task that is still running does not stop configuration.
                    ExecuteService fdcData = new ExecuteService();
                Dictionary<string, dynamic> getPram = new Dictionary<string, dynamic>();
                getPram.Add("location", machineInfo.Result.BranchId.ToString());
                getPram.Add("node", machineInfo.Result.HostName);
                getPram.Add("data", res.Result.ProxmoxTaskId);

                fdcData.GetOptions = new GetApiOptions { Parameters = getPram };
                fdcData.ParentResult = new List<dynamic>();
                fdcData.ParentResult.Add(JsonSerializer.Serialize(getPram));

                ActionResponse updateServiceResult = await _integrationManager.ExecuteRequestByServiceCodeAsync(request, "proxmoxdc_gettaskstatusbyupid", fdcData);

                // A failed status call returns without marking the machine failed.
                if (updateServiceResult.Status == ResponseStatus.Error)
                {
                    return ActionResponse.CreateErrorResponse("404", updateServiceResult.Message + "- in restoration status");
                }

                
                ActionResponse<Machine> result = await ConfigMachineAsync(request, MachineId);
                if (result.Status == ResponseStatus.Error)
                {
                    return ActionResponse.CreateErrorResponse("404", result.Message);
                }

                return ActionResponse.CreateSuccessResponse("200", result.Result);
        }
        /// <summary>
        /// Always reports success with a count of 1, even when no group has that name and the table
        /// is empty; callers must check the row count.
        /// </summary>
        public async Task<SelectResponse<DataTable>> GetWalletGroupByNameAsync(SelectRequest sRequest, string Name)
        {

            Select builder = new Select("bizgazetransact_walletgroups").Columns("walletgroupid", "walletgroupname").Where(Exp.Eq("walletgroupname", Name));
            DataTable dt = await GetDataTableAsync(sRequest, builder, builder.GetParameters(SqlDialect.Default()));
            return SelectResponse<DataTable>.CreateSuccessResponse("200", dt, 1);
        }
        /// <summary>
        /// Returns the block's name, RAM, storage and product id in a DataTable. It also reports a
        /// count of 1 whatever the number of rows.
        /// </summary>
        public async Task<SelectResponse<DataTable>> GetBlockAsync(SelectRequest sRequest, long BlockId)
        {

            Select builder = new Select("bizgazewelvivia_blocks").Columns("blockname,ram,storage,productid").Where(Exp.Eq("blockid",BlockId));
            DataTable dt = await GetDataTableAsync(sRequest, builder, builder.GetParameters(SqlDialect.Default()));
            return SelectResponse<DataTable>.CreateSuccessResponse("200", dt, 1);
        }
        public async Task<SelectResponse<DataTable>> GetCurrencyInfoAsync(SelectRequest sRequest, long UserId)
        {            
            // Joins the user's currency links to unibase_currency so each row carries the currency
            // name beside the ids.
            Select builder = new Select("bizgazewelvivia_usercurrencies uc").Columns("uc.currencyid","uc.usercurrencyid","c.currencyname","uc.userid")
                .InnerJoin("unibase_currency c", Exp.EqColumns("c.currencyid", "uc.currencyid")).Where(Exp.Eq("uc.userid", UserId));
            DataTable dt = await GetDataTableAsync(sRequest, builder, builder.GetParameters(SqlDialect.Default()));
            return SelectResponse<DataTable>.CreateSuccessResponse("200", dt, 1);
        }
        public async Task<SelectResponse<DataTable>> GetCurrencyByIdAsync(SelectRequest sRequest, long CurrencyId)
        {            
            // Selects only the id column, so the result is useful just to test whether the
            // currency exists, through the row count.
            Select builder = new Select("unibase_currency uc").Columns("uc.currencyid").Where(Exp.Eq("uc.currencyid", CurrencyId));
            DataTable dt = await GetDataTableAsync(sRequest, builder, builder.GetParameters(SqlDialect.Default()));
            return SelectResponse<DataTable>.CreateSuccessResponse("200", dt, 1);
        }
        public async Task<SelectResponse<DataTable>> GetSuccessPaymentsByContactIdAsync(SelectRequest sRequest, long ContactId,long OrderId)
        {
            // Only the contact id is validated. An OrderId of 0 is not rejected and matches only
            // payment rows whose orderid is 0.
            if (ContactId == 0)
            {
                return SelectResponse<DataTable>.CreateErrorResponse("404", "Invalid contact id");
            }
            // All three conditions are ANDed, so a row must belong to the contact, have status
            // ACTIVE and carry the given order id.
            Exp filter = Exp.And(Exp.Eq("contactid", ContactId), Exp.Eq("orderstatus", "ACTIVE"));
            filter &= Exp.Eq("orderid", OrderId);
            Select builder = new Select("bizgazewelvivia_payments").Columns("paymentid,orderid,reforderid,orderstatus").Where(filter);
            DataTable dt = await GetDataTableAsync(sRequest, builder, builder.GetParameters(SqlDialect.Default()));
            return SelectResponse<DataTable>.CreateSuccessResponse("Success", dt, 1);
        }
        public async Task<SelectResponse<DataTable>> GetFirewallGroupByNameAsync(SelectRequest sRequest, string FirewallGroupName)
        {
            if (string.IsNullOrEmpty(FirewallGroupName))
            {
                return SelectResponse<DataTable>.CreateErrorResponse("404", "Firewall group name should not empty");
            }
            // The name condition is ANDed onto whatever filter the incoming request already
            // carries, so the caller's filter can narrow the match further.
            Exp filter = sRequest.Filter() & Exp.Eq(Firewall.Property.GroupName.ToString(), FirewallGroupName);

            Select builder = new Select("bizgazewelvivia_firewallgroups").Columns("firewallgroupid,groupname").Where(filter);
            var dt = await GetDataTableAsync(sRequest, builder, builder.GetParameters(SqlDialect.Default()));
            // Unlike the other lookups, an empty table is turned into an error here, and the
            // reported count is the real row count.
            if (dt == null || dt.Rows.Count == 0)
            {
                return SelectResponse<DataTable>.CreateErrorResponse("404", "No group found");
            }
            return SelectResponse<DataTable>.CreateSuccessResponse("Success", dt, dt.Rows.Count);
        }
        public async Task<SelectResponse<Wallet>> GetWalletByContactIdAndGroupIdAsync(SelectRequest sRequest, long ContactId, long WalletGroupId)
        {
            if (ContactId == 0 || WalletGroupId == 0)
            {
                return SelectResponse<Wallet>.CreateErrorResponse("404", "Invalid contact id or walletgroup id");
            }
            Exp filter = sRequest.Filter()
                & Exp.Eq(Wallet.Property.ContactId.ToString(), ContactId)
                & Exp.Eq(Wallet.Property.WalletGroupId.ToString(), WalletGroupId);
                
            // Writing the combined filter back into sRequest changes the caller's request object,
            // and GetListAsync then reads that filter from it.
            sRequest.Filter(filter);
            var result = await GetListAsync<Wallet>(sRequest);
            if (result.Result == null)
            {
                return SelectResponse<Wallet>.CreateErrorResponse("404", "No wallet found");
            }
            // A contact is expected to have exactly one wallet per group. Two or more wallets
            // count as an error, not as a choice of the first one.
            if (result.Result.Count > 1)
            {
                return SelectResponse<Wallet>.CreateErrorResponse("404", "There are multiple wallets with same wallet group for this contact");
            }
            if (result.Result.Count == 0)
            {
                return SelectResponse<Wallet>.CreateErrorResponse("404", "No wallet found");
            }
            return SelectResponse<Wallet>.CreateSuccessResponse("Success", result.Result[0], result.Result.Count);
        }
        public async Task<SelectResponse<Wallet>> GetWalletByWalletIdAsync(SelectRequest sRequest, long WalletId)
        {
            if (WalletId == 0)
            {
                return SelectResponse<Wallet>.CreateErrorResponse("404", "Invalid wallet id");
            }
            // This replaces the request's filter with the wallet id alone, unlike the method
            // above, which ANDs onto the existing filter.
            sRequest.Filter(Exp.Eq(Wallet.Property.WalletId.ToString(), WalletId));
            var result = await GetSingleAsync<Wallet>(sRequest);
            // The result of GetSingleAsync is passed on unchecked, so a wallet id with no row
            // yields a success response whose entity is whatever GetSingleAsync returned.
            return SelectResponse<Wallet>.CreateSuccessResponse("Success", result.Result, 1);
        }
    }
}
