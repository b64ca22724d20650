using Welvivia.Infos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Dynamic;
using System.Text.Json;
using Unibase.Data.Expressions;
using Unibase.Data.Sql;
using Unibase.Platform.Data;
using Unibase.Platform.DataSources.Requests;
using Unibase.Platform.Integrations;
using Unibase.Platform.Integrations.Requests;
using Unibase.Platform.Managers;
using Unibase.Helpers.FileHelper;
using System.Security.Cryptography;
using Unibase.Helpers.EmailHelper;
using System.Data;
using System.Data.Common;
using Welvivia.Enums;

namespace Welvivia.Managers
{
    internal partial class WelviviaManager : BaseManager, IWelviviaManager
    {
        /// <summary>
        /// Runs the provisioning steps in a fixed order: charge the wallet, set the order stage,
        /// fetch or save the machine, invoice, then either the virtual-machine steps or the
        /// bare-metal ISO mount. It returns at the first failure, and nothing earlier is undone. If
        /// the wallet was charged and a later step fails, the charge stays.
        /// </summary>
        public async Task<ActionResponse> CreateMachineOrderRunBackGroundAsync(ActionRequest request, ExpandoObject Obj,bool paymentStatus)
        {
            // read data value from object. Obj.
            IDictionary<string, dynamic> dictObj = Obj;
            // The flags and ids go through ToString before they are converted, so a missing key
            // throws instead of returning an error response.
            bool isManual = Convert.ToBoolean(dictObj["ismanual"].ToString());
            // This is the only value taken without conversion. The stored value must already be a
            // long, or the dynamic assignment throws.
            long orderId = dictObj["orderid"];
            bool isBareMetal = Convert.ToBoolean(dictObj["isbaremetal"].ToString());
            //create an sRequest
            SelectRequest sRequest = SelectRequest.FromRequest(request);
            //read contact Id
            long contactId = Convert.ToInt64(dictObj["contactid"].ToString());
            //read marketplace Id
            long marketPlaceId = Convert.ToInt64(dictObj["marketplaceid"].ToString());

            /*  Payment Validation  */
            if (!paymentStatus)
            {
                //add data to HMsp_PaymentTransaction_Save Request
                IDictionary<string, object> updateWalletAmount = new ExpandoObject();
                //add wallet payout id
                updateWalletAmount["walletpayouttype"] = 2;
                // The amount is read from "paymentamount" and sent as "orderamount". A value that
                // does not parse as a decimal throws before the wallet is touched.
                updateWalletAmount["walletgroupid"] = Convert.ToInt64(dictObj["walletgroupid"].ToString());
                updateWalletAmount["orderamount"] = Convert.ToDecimal(dictObj["paymentamount"].ToString());
                updateWalletAmount["contactid"] = contactId;
                updateWalletAmount["paymentdescription"] = "Amount debited from the wallet for machine creation";
                // save wallet amount by request
                var updateWalletResponse = await UpdateWalletAmountAsync(request, (ExpandoObject)updateWalletAmount);
                // chech wether the updation is Failed or not 
                if (updateWalletResponse.Status == ResponseStatus.Error)
                {
                    //return error response
                    return ActionResponse.CreateErrorResponse("404", updateWalletResponse.Message);
                }
                //update marchine order stage(6 : provisioning)
                var updateOrderStageResponse = await UpdateMachineOrderStageAsync(request, orderId, 6);
                // chech wether the updation is Failed or not 
                if (updateOrderStageResponse.Status == ResponseStatus.Error)
                {
                    //return error response
                    return ActionResponse.CreateErrorResponse("404", "order Stage not Updated with orderId" + orderId);
                }
            }

            // Assigned on both branches below. A machine record is always in hand before
            // invoicing.
            Machine mInfo; // to get machine id


            //to get machine info of the provided machine id
            if (isManual)
            {
                // A manual order must name an existing machine. Zero is rejected here, before any
                // lookup.
                long machineId = Convert.ToInt64(dictObj["machineid"].ToString()); // get machine id
                if (machineId == 0)
                {
                    return ActionResponse.CreateErrorResponse("404", "Invalid machine id");
                }
                //to get machine info of the provided machine id
                var machineResponse = await GetMachineAsync(sRequest, machineId);
                if (machineResponse.Result == null)
                {
                    return ActionResponse.CreateErrorResponse("404", "Machine info not foud");
                }
                mInfo = machineResponse.Result;
            }
            //save to machine table and guet Obj in respnose
            else
            {
                // A new machine starts with no IP pool and no public IP. The contact becomes its
                // user. These keys are written into the caller's own object, so the caller sees
                // the change.
                dictObj["ippoolid"] = 0;
                dictObj["publicipid"] = 0;
                dictObj["userid"] = contactId;

                var mResponse = await SaveMachineAsync(request, (ExpandoObject)dictObj);
                if (mResponse.Status == ResponseStatus.Error)
                {
                    return ActionResponse.CreateErrorResponse("404", mResponse.Message);
                }
                mInfo = mResponse.Result;
            }


            // This guards the save path, where a success status can still carry a null result.
            if (mInfo == null)
            {
                return ActionResponse.CreateErrorResponse("404", "Machine info not foud");
            }

            // create invoice
            await CreateInvoiceFromOrderAsync(request, mInfo.OrderId);


            //in case of ismanual false and isbaremetal false, go for hostname validation and backup
            if (!isManual && !isBareMetal)
            {
                //validation for hostName
                if (string.IsNullOrEmpty(mInfo.HostName))
                {
                    return ActionResponse.CreateErrorResponse("404", "Can't found host name in machine info");
                }

                //check cluster selected in machine
                var cluster = await GetClusterByMachineIdAsync(sRequest, mInfo.MachineId);
                if (cluster == null || cluster.Result == null)
                {
                    return ActionResponse.CreateErrorResponse("404", "No cluster selected in server of current machine");
                }

                #region update status - checking backup has compleated or not 

                //start back-up updation request <required paramers in post mathod format>
                var paramUpdatePost = new Dictionary<string, object>();
                // The task-status service takes the cluster id as its location, the host name as
                // its node, and the stored task id as the task to query.
                paramUpdatePost.Add("location", cluster.Result.ClusterId.ToString());
                paramUpdatePost.Add("node", mInfo.HostName);
                //task id
                paramUpdatePost.Add("data", mInfo.ProxmoxTaskId);



                //check updation status 
                var taskStatusService = new ExecuteService
                {
                    GetOptions = new GetApiOptions
                    {
                        Parameters = paramUpdatePost
                    },
                    ParentResult = new List<object>() { JsonSerializer.Serialize(paramUpdatePost) }
                };
                var updateServiceResult =
                await _integrationManager.ExecuteRequestByServiceCodeAsync(request, "proxmoxdc_gettaskstatusbyupid", taskStatusService);
                // The restore task is still running right after the machine save started it; its status
                // is asked again every second until it has stopped and carries its exit status.
                while (updateServiceResult.Status != ResponseStatus.Error && JsonSerializer.Deserialize<Dictionary<string, object>>(updateServiceResult.Result.ToString())["status"].ToString() == "running")
                {
                    await Task.Delay(1000);
                    updateServiceResult = await _integrationManager.ExecuteRequestByServiceCodeAsync(request, "proxmoxdc_gettaskstatusbyupid", taskStatusService);
                }


                // Stage request 11 marks the machine as failed. It is used the same way after
                // every provisioning failure below.
                if (updateServiceResult.Status == ResponseStatus.Error)
                {
                    //update machinestage as failed
                    var updateMachineStageResult = await UpdateMachineStageAsync(request, mInfo.MachineId, (int)MachineStatus.Failed);
                    //check whether the updation is Failed or not 
                    if (updateMachineStageResult.Status == ResponseStatus.Error)
                    {
                        //return error response
                        return ActionResponse.CreateErrorResponse("404", updateMachineStageResult.Message + "- in failed stage updation");
                    }

                    return ActionResponse.CreateErrorResponse("404", updateServiceResult.Message + "- in restoration status");
                }

                //check whether error has occured while updation 
                var exitstatusResult = JsonSerializer.Deserialize<Dictionary<string, object>>(updateServiceResult.Result.ToString());
                // Throws if the reply has no "exitstatus" key. A present but empty value falls to
                // the else branch below.
                var exitstatus = exitstatusResult["exitstatus"].ToString();

                //if updation howen't Ok with updatio request , update status and returen error
                if (!string.IsNullOrEmpty(exitstatus))
                {
                    // Any non-empty status other than "OK" counts as a failed task. Unlike the
                    // other failure paths, the result of the stage update is not checked here.
                    if (exitstatus != "OK")
                    {
                        //update machinestage as failed
                        var updateMachineStageResult = await UpdateMachineStageAsync(request, mInfo.MachineId, (int)MachineStatus.Failed);
                        // The message comes from the service call, which succeeded, not from the
                        // exit status.
                        return ActionResponse.CreateErrorResponse("404", updateServiceResult.Message + "- in restoration status");
                    }
                }
                else
                {
                    // This path returns without marking the machine as failed.
                    return ActionResponse.CreateErrorResponse("404", "Exit status not found in restore result");
                }

                #endregion

                #region custom cloud init request 
                //Get the script of the current market place and
                //run the custom cloud init integration with it.

                if (marketPlaceId != 0)
                {
                    // The setup script is looked up only for a nonzero marketplace id. With zero,
                    // the script step is skipped and the machine goes straight to configuration.
                    var marketPlaceSelect = new Select("bizgazewelvivia_marketplace").Columns("marketplaceid,script").Where(Exp.Eq("marketplaceid", marketPlaceId));
                    var getDt = await GetDataTableAsync(sRequest, marketPlaceSelect, marketPlaceSelect.GetParameters(SqlDialect.Default()));
                    // A marketplace id with no matching row stops provisioning, and the machine is
                    // not marked as failed.
                    if (getDt.Rows.Count == 0)
                    {
                        return ActionResponse.CreateErrorResponse("404", "market place info doesnot exist");
                    }
                    // Only the first row is used. A null script cell becomes an empty string.
                    var script = getDt.Rows[0]["script"].ToString();//get script from market place info

                    //request for custom cloud init
                    IDictionary<string, object> cusCloudPayLoad = new ExpandoObject();
                    // The payload names ipconfig0 and ipconfig1 map to the private and public IPs,
                    // in that order. Each gateway is sent in its own field.
                    cusCloudPayLoad["vmid"] = mInfo.VMID;
                    cusCloudPayLoad["name"] = mInfo.MachineName;
                    cusCloudPayLoad["node"] = mInfo.HostName;
                    cusCloudPayLoad["cipassword"] = mInfo.Password;
                    cusCloudPayLoad["ipconfig0"] = mInfo.PrivateIp;
                    cusCloudPayLoad["ipconfig1"] = mInfo.PublicIp;
                    cusCloudPayLoad["privategatewayip"] = mInfo.PrivateGateWayIp;
                    cusCloudPayLoad["publicgatewayip"] = mInfo.PublicGateWayIp;
                    cusCloudPayLoad["customscript"] = script;
                    cusCloudPayLoad["machineid"] = mInfo.MachineId;
                    //customcloudinit update request 
                    var updateServiceCloudResult =
                        await _integrationManager.ExecuteRequestByServiceCodeAsync(request, "customcloudinit_cloudinit", new ExecuteService
                        {
                            PayLoad = cusCloudPayLoad as ExpandoObject
                        });


                    if (updateServiceCloudResult.Status == ResponseStatus.Error)
                    {
                        //update machinestage as failed
                        var updateMachineStageResult = await UpdateMachineStageAsync(request, mInfo.MachineId, (int)MachineStatus.Failed);
                        //check whether the updation is Failed or not 
                        if (updateMachineStageResult.Status == ResponseStatus.Error)
                        {
                            //return error response
                            return ActionResponse.CreateErrorResponse("404", updateMachineStageResult.Message);
                        }

                        return ActionResponse.CreateErrorResponse("404", updateServiceCloudResult.Message + " - in customcloudinit");
                    }

                }

                #endregion

                #region configure machine

                //request for configure machine
                var configResponse = await ConfigMachineAsync(request, mInfo.MachineId);
                // Configuration runs only for new virtual machines and only after the task check
                // passes.
                if (configResponse.Status == ResponseStatus.Error)
                {
                    //update machinestage as failed
                    var updateMachineStageResult = await UpdateMachineStageAsync(request, mInfo.MachineId, (int)MachineStatus.Failed);
                    //check whether the updation is Failed or not 
                    if (updateMachineStageResult.Status == ResponseStatus.Error)
                    {
                        //return error response
                        return ActionResponse.CreateErrorResponse("404", updateMachineStageResult.Message + "- in failed stage updation");
                    }
                    return ActionResponse.CreateErrorResponse("404", configResponse.Message);
                }

                #endregion
            }


            #region BareMetalProvision

            //condition for mount iso in baremetal creation
            if(!isManual)
            {
                // Bare metal skips the host-name, task-status and configuration steps. Its only
                // provisioning step is mounting the installation image, chosen by OS id, through
                // the ILO value.
                if (isBareMetal)
                {
                   var mountResult = await MountIsoAsync(request, mInfo.OsId, mInfo.ILO, mInfo.MachineId);
                    // If the mount fails, the machine is marked as failed and the mount's error is
                    // returned.
                    if(mountResult.Status == ResponseStatus.Error)
                    {
                        //update machinestage as failed
                        var updateMachineStageResult = await UpdateMachineStageAsync(request, mInfo.MachineId, (int)MachineStatus.Failed);
                        //check whether the updation is Failed or not 
                        if (updateMachineStageResult.Status == ResponseStatus.Error)
                        {
                            //return error response
                            return ActionResponse.CreateErrorResponse("404", updateMachineStageResult.Message + "- in failed stage updation");
                        }
                        return ActionResponse.CreateErrorResponse("404", mountResult.Message);
                    }
                    else
                    {
                        // Bare metal reports success with a message, not with the machine record.
                        return ActionResponse.CreateSuccessResponse("200", "Baremetal created Successfully");
                    }
                }
            }
            #endregion
            // Reached by manual orders and by new virtual machines that passed every step.
            return ActionResponse.CreateSuccessResponse("200", mInfo);
        }
    }
}
