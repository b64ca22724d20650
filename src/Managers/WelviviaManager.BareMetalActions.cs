/*
 * Two action endpoints: one moves a bare-metal machine through start, stop, reboot or delete, and
 * the other refunds an order's amount to a contact's wallet. The machine action looks up the
 * machine and records an intermediate stage. Except for delete, it then sends a power action
 * through the "redfish_actions" integration service, addressed by the machine's ILO value. Finally
 * it records the requested status as the stage. The refund checks the order and wallet, sets the
 * order's machine stage, then credits the wallet. Both stop at the first failed step and return an
 * error response.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Linq;
using System.Dynamic;
using Bizgaze.CRM;
using Unibase.Platform.DataSources.Attributes;
using Unibase.Platform.Integrations.Managers;
using Unibase.Platform.Managers;
using Unibase.Platform.Data;
using Unibase.Data.Sql;
using Unibase.Platform.DataSources.Requests;
using System.Net.Mail;
using Unibase.Data.Expressions;
using Unibase.Core;
using Unibase.Platform.Integrations.Requests;
using System.Data.Common;
using Welvivia.Enums;
using Bizgaze.Transact.Orders.Managers;
using System.Text.Json;

namespace Welvivia.Managers
{
    internal partial class WelviviaManager : BaseManager, IWelviviaManager
    {
        [ActionMethod(ApiName = "Bare Metal Actions", AppName = "hireserver", Description = "To start,Stop,Restart Bare Metal", UniqueName = "bizgaze_welvivia_servers_baremetalactions", MethodName = "baremetalactions", ModuleName = "machines", PackageName = "welvivia", ParamName1 = "machineid", ParamName2 = "statusid", ParamName3 = "isreinstall")]

        public async Task<ActionResponse> BareMetalActionsAsync(ActionRequest request, long MachineId, int StatusId, bool IsReInstall)
        {
            string payLoadAction = "";
            int stageStatus = 0;
            ActionResponse stageResponse = new ActionResponse();

            // Maps the requested status to a pre-stage and a power action; a StatusId matching
            // none of the four branches leaves stage 0 and an empty action.
            if (StatusId == (int)MachineStatus.Start)
            {
                stageStatus = (int)MachineStatus.PreStart;
                payLoadAction = "On";
            }
            else if (StatusId == (int)MachineStatus.Stop)
            {
                stageStatus = (int)MachineStatus.PreStop;
                payLoadAction = "ForceOff";
            }
            else if (StatusId == (int)MachineStatus.Delete)
            {
                // Delete sets no power action because the integration call below is skipped for
                // it.
                stageStatus = (int)MachineStatus.PreDelete;
            }
            else if (StatusId == (int)MachineStatus.Reboot)
            {
                // Reboot has no separate pre-stage, so the stage is set to Reboot both before and
                // after the power call.
                stageStatus = (int)MachineStatus.Reboot;
                payLoadAction = "ForceRestart";
            }

            var sRequest = SelectRequest.FromRequest(request);

            var machineInfo = await GetMachineByMachineIdAsync(sRequest, MachineId);
            ///Condition to check whether machine is existing or not
            if (machineInfo.Result == null)
            {
                return ActionResponse.CreateErrorResponse("404", "Machine doesn't exist");
            }

            // The pre-stage is written before the power call, and nothing reverts it, so a failed
            // power call leaves the machine in this stage.
            stageResponse = await UpdateMachineStageAsync(request, MachineId, stageStatus);
            if (stageResponse.Status == ResponseStatus.Failed)
            {
                return ActionResponse.CreateErrorResponse("404", stageResponse.Message + "in stage updation");
            }

            // Only non-delete requests reach the hardware; a delete goes straight from its
            // pre-stage to the final stage.
            if ((MachineStatus)StatusId != MachineStatus.Delete)
            {
                var executeService = new ExecuteService();

                var param = new Dictionary<string, object>();
                // The machine's ILO address is the only parameter the integration receives; it is
                // supplied both as options and as a serialized JSON entry in ParentResult.
                param.Add("ilourl", machineInfo.Result.ILO);
                executeService.SetOptions = new SetApiOptions { Parameters = param };
                executeService.ParentResult = new List<object>();
                executeService.ParentResult.Add(JsonSerializer.Serialize(param));
                IDictionary<string, object> payLoad = new ExpandoObject();

                payLoad.Add("action", payLoadAction);
                executeService.PayLoad = payLoad as ExpandoObject;


                var intResponse = await this._integrationManager.ExecuteRequestByServiceCodeAsync(request, "redfish_actions", executeService);

                if (intResponse.Status == ResponseStatus.Failed)
                {
                    return ActionResponse.CreateErrorResponse("404", intResponse.Message + "- in Bare Metal Actions");
                }
            }

            // Runs only after the power call succeeded, or was skipped for delete, so the stored
            // status reflects a completed action.
            stageResponse = await UpdateMachineStageAsync(request, MachineId, StatusId);
            if (stageResponse.Status == ResponseStatus.Failed)
            {
                return ActionResponse.CreateErrorResponse("404", stageResponse.Message);
            }

            // Builds the message from the enum name, so Start yields "MachineStarted
            // successfully".
            return ActionResponse.CreateSuccessResponse("200", "Machine" + ((MachineStatus)StatusId).ToString() + "ed successfully");

        }


        [ActionMethod(ApiName = "Order Refund", AppName = "hireserver", Description = "To refund amount if the order is deleted", UniqueName = "bizgaze_welvivia_servers_order_refund_amount", MethodName = "orderrefundamount", ModuleName = "machines", PackageName = "welvivia", ParamName1 = "orderid", ParamName2 = "contactid")]

        public async Task<ActionResponse> OrderRefundAmountAsync(ActionRequest request, long OrderId, long ContactId)
        {

            var sRequest = SelectRequest.FromRequest(request);

            var orderInfo = await _orderManager.GetOrderAsync(sRequest, OrderId);
            if (orderInfo.Result == null)
            {
                return ActionResponse.CreateErrorResponse("404", "order with order id:" + OrderId.ToString() + "doesnot exist");
            }
            // Only orders with status id 1 are refunded; every other status falls through to the
            // error at the end.
            if(orderInfo.Result.OrderStatusId == 1)
            {
            Select walletSelect = new Select("bizgazetransact_wallets").Columns("walletgroupid").Where(Exp.Eq("contactid", ContactId));
            DataTable walletdt = await GetDataTableAsync(sRequest, walletSelect, walletSelect.GetParameters(SqlDialect.Default()));
            // A contact with no wallet row is rejected before any stage or balance changes.
            if(walletdt.Rows.Count == 0)
            {
            return ActionResponse.CreateErrorResponse("404", "wallet doesnot exist");
            }

            // The stage change comes before the wallet credit, so a failed credit leaves the
            // order's machine stage already updated.
            var response = await UpdateMachineOrderStageAsync(request, OrderId, (int)MachineStatus.Start);
            if (response.Status == ResponseStatus.Failed)
            {
                return ActionResponse.CreateErrorResponse("404", response.Message);
            }

            // Math.Round on decimal rounds midpoints to even, e.g. total 100.50 plus tax 18.145
            // gives 118.645, stored as 118.64.
            decimal Amount = Math.Round(orderInfo.Result.TotalAmount + orderInfo.Result.TaxAmount, 2);
            IDictionary<string, object> eo = new ExpandoObject();
            eo["walletpayouttype"] = 1;
            // Only the first wallet row is used if the contact has several; its value goes through
            // a string before conversion to long.
            eo["walletgroupid"] = System.Convert.ToInt64(walletdt.Rows[0]["walletgroupid"].ToString());
            eo["orderamount"] = Amount;
            eo["contactid"] = ContactId;
            eo["paymentdescription"] = "Amount refunded to the wallet";

            var walletResult = await UpdateWalletAmountAsync(request, eo as ExpandoObject);
            if (walletResult.Status == ResponseStatus.Failed)
            {
                    return ActionResponse.CreateErrorResponse("404", walletResult.Message);
            }
            return ActionResponse.CreateSuccessResponse("200", "order amount refund successfully");

            }
            // Reached for any order whose status id is not 1.
            return ActionResponse.CreateErrorResponse("404", "order not failed" );
        }
    }
}
