/*
 * Carries out a start, stop, delete or reboot request against one hypervisor virtual machine and
 * keeps the machine's stored stage in step with it. The machine record is loaded and checked for
 * access and deletion. Unless the call is a reinstall, the record is then moved to a transitional
 * stage before the hypervisor service is called through the integration manager. Any failure after
 * that moves it back to its earlier stage or to Failed. On success the final stage is written, for
 * marketplace starts only after an audit lookup confirms a start.
 */
using Welvivia.Infos;
using Unibase.Platform.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unibase.Platform.Data;
using Unibase.Platform;
using Unibase.Platform.Apps.Infos;
using Unibase.Platform.Apps;
using Unibase.Platform.Apps.Managers;
using System.Dynamic;
using Unibase.Platform.Integrations.Requests;
using Unibase.Platform.Integrations.Managers;
using System.Text.Json;
using Welvivia.Enums;
using Unibase.Platform.DataSources.Requests;
using Unibase.Platform.DataSources.Attributes;
using Bizgaze.Support.Managers;

namespace Welvivia.Managers
{
    internal partial class WelviviaManager : BaseManager, IWelviviaManager
    {
        /// <summary>
        /// Exposed as the "machineaction" action method with parameters machineid, statusid and
        /// isreinstall. When IsReInstall is true, the stored stage is never moved to a transitional
        /// stage and no final stage is written after a successful call.
        /// </summary>
        [ActionMethod(
           ApiName = "MachineAction",
           AppName = "hireserver",
           UniqueName = "bizgaze_welvivia_servers_machineaction",
           MethodName = "machineaction",
           ModuleName = "machines",
           PackageName = "welvivia",
           Description = "To start,stop or delete a machine",
           ParamName1 = "machineid",
           ParamName2 ="statusid",   
           ParamName3="isreinstall"
           )]
        public async Task<ActionResponse> MachineActionAsync(ActionRequest aRequest, long MachineId, int StatusId,bool IsReInstall)
        {

            SelectRequest sRequest = SelectRequest.FromRequest(aRequest);
            var machineInfo = await GetMachineByMachineIdAsync(sRequest,MachineId);
            // A machine that cannot be found ends the action before any stage is written.
            if (machineInfo.Result == null)
            {
                return ActionResponse.CreateErrorResponse("404", "Machine info doesn't exists");
            }
            var oldstage = machineInfo.Result.RefStatusId;
            // A non-admin caller who does not own the machine gets the same not-found response as
            // for a missing machine.
            if (!aRequest.Identity.IsAdmin)
            {
                if(aRequest.Identity.UserId != machineInfo.Result.UserId)
                {
                    return ActionResponse.CreateErrorResponse("404", "Machine info doesn't exists");
                }
            }
            // A machine counts as deleted if either its stage name or its status id says Delete.
            if (machineInfo.Result.StageName == MachineStatus.Delete.ToString() || oldstage == (int)MachineStatus.Delete)
            {
                   return ActionResponse.CreateErrorResponse("404", "Machine was deleted");
            }
            string serviceCode = "";
            int stage = 0;
            ActionResponse UpdateStageResult = new ActionResponse();
            // Each requested status maps to a transitional stage and a hypervisor service code. A
            // StatusId outside these four leaves stage at 0 and serviceCode empty.
            if (StatusId == (int)MachineStatus.Start)
            {
                stage = (int)MachineStatus.PreStart;
                serviceCode = "proxmoxdc_startvm";
            }
            else if (StatusId == (int)MachineStatus.Stop)
            {
                stage = (int)MachineStatus.PreStop;
                serviceCode = "proxmoxdc_stopvm";
            }
            else if (StatusId == (int)MachineStatus.Delete)
            {
                stage = (int)MachineStatus.PreDelete;
                // A delete that is part of a reinstall removes the VM itself. A plain delete only
                // stops it, while the stored stage still moves to PreDelete and then Delete.
                if (IsReInstall)
                {
                    serviceCode = "proxmoxdc_deletevm";
                }
                else
                {
                    serviceCode = "proxmoxdc_stopvm";
                }
            }
            else if(StatusId == (int)MachineStatus.Reboot) // Reboot of the server
            {
                // Reboot has no separate pre-stage, so the stored stage is set to Reboot itself
                // while the call runs.
                stage = (int)MachineStatus.Reboot;
                serviceCode = "proxmoxdc_rebootvm";
            }
            ExecuteService executeService = new ExecuteService();
            Dictionary<string, Object> serviceParams = new Dictionary<string, Object>();
            // The transitional stage is written before the cluster lookup and the hypervisor call,
            // so both failure paths below restore oldstage.
            if (!IsReInstall)
            {
                UpdateStageResult = await UpdateMachineStageAsync(aRequest, MachineId, stage);
                if(UpdateStageResult.Status == ResponseStatus.Failure)
                {
                    return ActionResponse.CreateErrorResponse("404", UpdateStageResult.Message);
                }
            }
            var clusterInfo = await GetClusterByMachineIdAsync(SelectRequest.FromRequest(aRequest),MachineId);
            // With no cluster, the earlier stage is restored only when this call changed it, which
            // happens only when the call is not a reinstall.
            if(clusterInfo == null || clusterInfo.Result == null) {
                if (!IsReInstall)
                {
                    await UpdateMachineStageAsync(aRequest, MachineId, oldstage);
                }
                return ActionResponse.CreateErrorResponse("404", "No cluster selected in server of current machine");
            }
            // The cluster id is sent as the location, with the machine's host name as node and its
            // VMID as vmid.
            serviceParams.Add("location", clusterInfo.Result.ClusterId.ToString());
            serviceParams.Add("node", machineInfo.Result.HostName);
            serviceParams.Add("vmid", machineInfo.Result.VMID.ToString());
            executeService.SetOptions = new SetApiOptions { Parameters = serviceParams };
            executeService.ParentResult = new List<object>();
            // The same parameters are also passed as a JSON string in ParentResult.
            executeService.ParentResult.Add(JsonSerializer.Serialize<Dictionary<string, Object>>(serviceParams));
            // The hypervisor call runs after the machine has already been moved to its
            // transitional stage, so a failed call moves it back to the stage it had.
            var updateServiceResult = await _integrationManager.ExecuteRequestByServiceCodeAsync(aRequest, serviceCode, executeService);
            // Every failed service call returns an error. What differs is whether the stage is
            // rewritten first.
            if(updateServiceResult.Status == ResponseStatus.Failure)
            {
                if (IsReInstall)
                {
                    // For a reinstall, a failure whose code says the VM's config file does not
                    // exist skips the stage rewrite and falls through to the error at the end of
                    // this block.
                    if (updateServiceResult.Code != "Configuration file 'nodes/" + machineInfo.Result.HostName + "/qemu-server/" +machineInfo.Result.VMID.ToString() + ".conf' does not exist")
                    {
                        UpdateStageResult = await UpdateMachineStageAsync(aRequest, MachineId, oldstage);
                        if (UpdateStageResult.Status == ResponseStatus.Failure)
                        {
                            return ActionResponse.CreateErrorResponse("404", UpdateStageResult.Message);
                        }
                        return ActionResponse.CreateErrorResponse("404", updateServiceResult.Message + " - in " + serviceCode);
                    }
                }
                else
                {
                    // On a non-reinstall failure, oldstage is restored. If that restore itself
                    // fails, its message is returned instead of the service message.
                    UpdateStageResult = await UpdateMachineStageAsync(aRequest, MachineId, oldstage);
                    if (UpdateStageResult.Status == ResponseStatus.Failure)
                    {
                        return ActionResponse.CreateErrorResponse("404", UpdateStageResult.Message);
                    }
                }
                return ActionResponse.CreateErrorResponse("404", updateServiceResult.Message + " - in " + serviceCode);
            }
            #region Update Stages 
            if (updateServiceResult.Status != ResponseStatus.Failure)
            {
                // A successful service result is JSON whose "exitstatus" key carries the
                // hypervisor task outcome. Only the exact text "OK" counts as success.
                Dictionary<string, object> updateStageServiceResult = JsonSerializer.Deserialize<Dictionary<string, object>>(updateServiceResult.Result.ToString());
                var exitStatus = updateStageServiceResult["exitstatus"].ToString();
                // An empty exit status is treated as an error, without any stage rewrite.
                if (!string.IsNullOrEmpty(exitStatus))
                {
                    if (exitStatus != "OK")
                    {
                        if (IsReInstall)
                        {
                            // During a reinstall, an exit status saying the VM configuration
                            // cannot be found on the node is not treated as a failure here. It
                            // continues into the stage handling below.
                            if (exitStatus != "unable to find configuration file for VM " + machineInfo.Result.VMID.ToString() + " on node '" + machineInfo.Result.HostName + "'")
                            {
                                UpdateStageResult = await UpdateMachineStageAsync(aRequest, MachineId, oldstage);
                                if (UpdateStageResult.Status == ResponseStatus.Failure)
                                {
                                    return ActionResponse.CreateErrorResponse("404", UpdateStageResult.Message);
                                }
                                return ActionResponse.CreateErrorResponse("404", exitStatus + " - in " + serviceCode);
                            }
                        }
                        // A machine that was still in Create when the action began is moved to
                        // Failed rather than back to Create, and this is reported as a success.
                        if (oldstage == (int)MachineStatus.Create)
                        {
                            UpdateStageResult = await UpdateMachineStageAsync(aRequest, MachineId, (int)MachineStatus.Failed);
                            if (UpdateStageResult.Status == ResponseStatus.Failure)
                            {
                                return ActionResponse.CreateErrorResponse("404", UpdateStageResult.Message);
                            }
                            return ActionResponse.CreateSuccessResponse("200", "Machine Moved To Failed Stage Succesfully");
                        }
                        // The earlier stage is looked up only to name it in the success message.
                        // If it is missing, an error is returned before the stage is restored.
                        SelectResponse<Stage> stageInfo = await _stageManager.GetFirstStageAsync(sRequest, machineInfo.Result.InstalledAppId, oldstage);
                        if (stageInfo.Result == null)
                        {
                            return ActionResponse.CreateErrorResponse("404", "Stage info does not exists");
                        }
                        // A non-OK exit status on a machine not in Create restores oldstage and
                        // returns a success response naming that stage.
                        UpdateStageResult = await UpdateMachineStageAsync(aRequest, MachineId, oldstage);
                        if (UpdateStageResult.Status == ResponseStatus.Failure)
                        {
                            return ActionResponse.CreateErrorResponse("404", UpdateStageResult.Message);
                        }
                        return ActionResponse.CreateSuccessResponse("200", "Machine Moved To " + stageInfo.Result.StageName.ToString() + "Stage Succesfully");
                    }
                }
                else
                {
                    return ActionResponse.CreateErrorResponse("404", "Exit status not found in restore result");
                }
            }
            #endregion
            // From here the exit status was "OK". A reboot is recorded as Start, so both the final
            // stage and the message use Start.
            if (StatusId == (int)MachineStatus.Reboot) //Becuase After reboot all server details are start
            {
                StatusId = (int)MachineStatus.Start;
            }
            if (!IsReInstall)
            {
                // Machines with a nonzero MarketPlaceId are handled differently only for Start.
                // Other statuses write StatusId directly.
                if (machineInfo.Result.MarketPlaceId != 0)
                {
                    if (StatusId == (int)MachineStatus.Start)
                    {
                        ExecuteService auditService = new ExecuteService();

                        dynamic systemParams = new ExpandoObject();
                        // The audit lookup is keyed by the machine's VersionGuid sent as refguid.
                        systemParams.refguid = machineInfo.Result.VersionGuid.ToString();

                        auditService.PayLoad = systemParams;
                        var auditSelectResult = await _integrationManager.ExecuteRequestByServiceCodeAsync(aRequest, "audits_getaudits", auditService);
                        // A non-success status or a null Result returns the audit service's message.
                        if (auditSelectResult.Status != ResponseStatus.Success || auditSelectResult.Result == null)
                        {
                            return ActionResponse.CreateErrorResponse("404", auditSelectResult.Message);
                        }
                        else if (auditSelectResult.Result.ToString().Contains("Start"))
                        {
                            UpdateStageResult = await UpdateMachineStageAsync(aRequest, MachineId, StatusId);
                            if (UpdateStageResult.Status == ResponseStatus.Failure)
                            {
                                return ActionResponse.CreateErrorResponse("404", UpdateStageResult.Message);
                            }
                        }

                    }
                    else
                    {
                        UpdateStageResult = await UpdateMachineStageAsync(aRequest, MachineId, StatusId);
                        if (UpdateStageResult.Status == ResponseStatus.Failure)
                        {
                            return ActionResponse.CreateErrorResponse("404", UpdateStageResult.Message);
                        }
                    }
                }
                else
                {
                    // Machines with no marketplace id always write the requested status as the
                    // final stage.
                    UpdateStageResult = await UpdateMachineStageAsync(aRequest, MachineId, StatusId);
                    if (UpdateStageResult.Status == ResponseStatus.Failure)
                    {
                        return ActionResponse.CreateErrorResponse("404", UpdateStageResult.Message);
                    }
                }
            }
            // The message is built from the enum name. For example, Start gives "MachineStarted
            // successfully", and a reboot, remapped to Start above, gives the same text.
            return ActionResponse.CreateSuccessResponse("200", "Machine" + ((MachineStatus)StatusId).ToString() + "ed successfully");
        }
    }
}
