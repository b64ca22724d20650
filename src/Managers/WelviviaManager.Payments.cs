/*
 * Handles the payment and wallet side of the Welvivia manager. It lists wallets by contact and
 * wallet payouts by wallet, turns an order into an invoice and moves that invoice to a first
 * stage, and checks a payment to decide what gets provisioned. CheckPaymentStatusAsync asks the
 * payment gateway for the status through the integration manager. It then updates the matching
 * rows in bizgazewelvivia_payments, credits the wallet, and either creates a machine or renews the
 * existing one. The helpers write their filters into the SelectRequest passed to them, and
 * CheckPaymentStatusAsync reuses one request object for its payment and machine lookups.
 */
using System;
using System.Dynamic;
using System.Text.Json;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Http;

using Unibase.Data.Sql;
using Unibase.Data.Expressions;

using Unibase.Platform;
using Unibase.Platform.Data;
using Unibase.Platform.Apps.Infos;
using Unibase.Platform.Apps.Managers;
using Unibase.Platform.Apps.Requests;
using Unibase.Platform.Integrations.Managers;
using Unibase.Platform.Integrations.Requests;
using Unibase.Platform.Managers;

using Unibase.Dependency;


using Bizgaze.Support;

using Bizgaze.Transact.Invoices.Managers;
using Bizgaze.Transact.Invoices.Requests;
using Bizgaze.Transact.Wallets.Managers;
using Bizgaze.Transact.Wallets.Requests;

using Welvivia.Infos;

using SshKeyGenerator;
using Newtonsoft.Json;
using Unibase.Platform.DataSources.Attributes;

using System.Text.Json.Serialization;
using Bizgaze.Transact.Invoices.Infos;


namespace Welvivia.Managers
{
    partial class WelviviaManager : BaseManager, IWelviviaManager
    {
        /// <summary>
        /// Returns the contact's wallets as a JSON string inside a SelectResponse, so callers get
        /// serialized text rather than typed Wallet objects.
        /// </summary>
        [SelectMethod(ApiName = "To Get Wallets", AppName = "hireserver", Description = "To get wallets", MethodName = "getwalletsbycontactid", ModuleName = "machines", PackageName = "welvivia", UniqueName = "bizgaze_welvivia_servers_wallets_getwallets", ParamName1 = "contactid")]
        public async Task<SelectResponse<Object>> GetWalletsByContactIdAsync(SelectRequest sRequest, long ContactId)
        {
            // A zero id is rejected before any query runs; the error code is the string "404", as
            // in every error path in this partial class.
            if (ContactId == 0)
            {
                return SelectResponse<Object>.CreateErrorResponse("404", "Invalid contact id");
            }
            var exp = Exp.Eq(Bizgaze.Transact.Wallets.Infos.Wallet.Property.ContactId.ToString(), ContactId);
            sRequest.Filter(exp);
            var response = await GetListAsync<Bizgaze.Transact.Wallets.Infos.Wallet>(sRequest);
            // The whole list response, not just its Result, is serialized, while the count comes
            // from Result.Count.
            return SelectResponse<Object>.CreateSuccessResponse("Success", JsonConvert.SerializeObject(response), response.Result.Count);
        }

        [SelectMethod(ApiName = "To Get Wallet Payouts", AppName = "hireserver", Description = "To get wallet payouts", MethodName = "getwalletpayoutsbywalletid", ModuleName = "machines", PackageName = "welvivia", UniqueName = "bizgaze_welvivia_servers_wallets_getwalletpayouts", ParamName1 = "walletid")]
        public async Task<SelectResponse<Object>> GetWalletPayoutsByWalletIdAsync(SelectRequest sRequest, long WalletId)
        {
            if (WalletId == 0)
            {
                return SelectResponse<Object>.CreateErrorResponse("404", "Invalid wallet id");
            }
            // Payouts are narrowed to rows whose WalletId column equals the given id before the
            // list is fetched.
            var exp = Exp.Eq(Bizgaze.Transact.Wallets.Infos.Wallet.Property.WalletId.ToString(), WalletId);
            sRequest.Filter(exp);
            var response = await GetListAsync<Bizgaze.Transact.Wallets.Infos.WalletPayout>(sRequest);
            return SelectResponse<Object>.CreateSuccessResponse("Success", JsonConvert.SerializeObject(response), response.Result.Count);
        }

        /// <summary>
        /// Creates an invoice from an order, annotates it with machine details when a machine
        /// exists, then moves the new invoice into the stage returned by GetFirstStageAsync.
        /// </summary>
        [ActionMethod(ApiName = "Create Invoice From Order", AppName = "hireserver", Description = "To create invoice from order", MethodName = "createinvoicefromorder", ModuleName = "machines", PackageName = "welvivia", UniqueName = "bizgaze_welvivia_servers_createinvoicefromorder", ParamName1 = "orderid")]
        public async Task<ActionResponse> CreateInvoiceFromOrderAsync(ActionRequest aRequest, long OrderId)
        {
            if (OrderId == 0)
            {
                return ActionResponse.CreateErrorResponse("404", "Invalid order id");
            }
            var invReq = new Bizgaze.Transact.Invoices.Requests.Invoice
            {
                OrderId = OrderId
            };

            // The machine lookup only supplies the invoice's system notes; with no machine the
            // notes stay unset and the invoice is still created.
            var exp = Exp.Eq(Machine.Property.OrderId.ToString(), OrderId);
            var sRequest = SelectRequest.FromRequest(aRequest);
            sRequest.Filter(exp);
            var machineRes = await GetMachinesAsync(sRequest);
            if (machineRes != null && machineRes.Result.Count > 0)
            {
                // Only the first machine is used; name "m1" with 4 blocks produces "m1-4("
                // followed by its public IP and ")".
                invReq.SystemNotes = machineRes.Result[0].MachineName + "-" + machineRes.Result[0].NoOfBlocks + "(" + machineRes.Result[0].PublicIp + ")";
            }

            var invoiceRes = await _invoiceManager.CreateInvoiceFromOrderAsync(aRequest, invReq);
            if (invoiceRes.Status == ResponseStatus.Error)
            {
                return ActionResponse.CreateErrorResponse("404", invoiceRes.Message);
            }
            // The stage lookup uses the new invoice's installed app id, so it must run after the
            // invoice is created successfully.
            var stageRes = await _stageManager.GetFirstStageAsync(sRequest, invoiceRes.Result.InstalledAppId, 3);
            if (stageRes.Result == null)
            {
                return ActionResponse.CreateErrorResponse("404", stageRes.Message);
            }
            // OldStageId is the stage the invoice was created in, and StageId is the first stage
            // just looked up.
            var changeStage = new ChangeStage
            {
                VersionGuid = invoiceRes.Result.VersionGuid,
                InstalledAppId = invoiceRes.Result.InstalledAppId,
                OldStageId = invoiceRes.Result.StageId,
                StageId = stageRes.Result.StageId
            };
            var stageResponse = await _stageManager.ChangeStageAsync(aRequest, changeStage);
            if (stageResponse.Status == ResponseStatus.Error)
            {
                return ActionResponse.CreateErrorResponse("404", stageResponse.Message);
            }
            return ActionResponse.CreateSuccessResponse("Success", "Invoice generated successfully");
        }

        /// <summary>
        /// Adds the reference-order and contact conditions to any filter already on the request
        /// with AND, then reads a single row; Result is null when nothing matches, which callers
        /// test for.
        /// </summary>
        public async Task<SelectResponse<WelviviaPayment>> GetPaymentByRefOrderIdAsync(SelectRequest sRequest, string RefOrderId, long ContactId)
        {
            var exp = sRequest.Filter();
            exp &= Exp.Eq(WelviviaPayment.Property.RefOrderId.ToString(), RefOrderId) & Exp.Eq(WelviviaPayment.Property.ContactId.ToString(), ContactId);
            sRequest.Filter(exp);
            return await GetSingleAsync<WelviviaPayment>(sRequest);
        }

        /// <summary>
        /// Reconciles one gateway payment with the stored payment rows. On SUCCESS it credits the
        /// wallet and creates or renews a machine. On FAILED it moves the machine order to stage 2.
        /// Any other status is saved and reported as incomplete.
        /// </summary>
        [ActionMethod(ApiName = "To Check Payment Status", AppName = "hireserver", Description = "To Check Payment Status and create machine", MethodName = "checkpaymentstatus", ModuleName = "machines", PackageName = "welvivia", UniqueName = "bizgaze_welvivia_servers_checkpaymentstatus", ParamName1 = "reforderid", ParamName2 = "contactid", ParamName3 = "isrenewal")]
        public async Task<ActionResponse> CheckPaymentStatusAsync(ActionRequest aRequest, string RefOrderId, long ContactId, bool IsRenewal)
        {
            var sRequest = SelectRequest.FromRequest(aRequest);
            if (string.IsNullOrEmpty(RefOrderId))
            {
                return ActionResponse.CreateErrorResponse("404", "RefOrder id should not be empty");
            }
            var eReq = new ExecuteService();
            IDictionary<string, object> queryPrms = new ExpandoObject();
            // The gateway service takes the reference order id under the "orderid" key of its
            // payload.
            queryPrms["orderid"] = RefOrderId;
            eReq.PayLoad = queryPrms as ExpandoObject;
            // Collects the column values for the UPDATE statements below; it is replaced after the
            // on-hold update so the keys can be added again.
            Dictionary<string, object> updValues = new Dictionary<string, object>();

            var paymentStatus = await _integrationManager.ExecuteRequestByServiceCodeAsync(aRequest, "welviviapaymentgateway_getwelviviapaymentdetails", eReq);
            if (paymentStatus.Status == ResponseStatus.Error)
            {
                return ActionResponse.CreateErrorResponse("404", paymentStatus.Message + " - in getwelviviapaymentdetails");
            }
            // The gateway result is read as a JSON array of objects, and only the first element is
            // used below.
            var paymentResponse = System.Text.Json.JsonSerializer.Deserialize<List<Dictionary<string, object>>>(paymentStatus.Result.ToString());

            //Get Actual/Payment Amount
            var curPaymentInfo = await GetPaymentByRefOrderIdAsync(sRequest, RefOrderId, ContactId);
            if (curPaymentInfo.Result == null)
            {
                return ActionResponse.CreateErrorResponse("404", "payment info doesn't exists");
            }
            var machineObj = new ExpandoObject();
            // A MachineObject of "renewal" carries no machine definition, so machineObj stays an
            // empty ExpandoObject; otherwise the stored JSON is the definition later passed to
            // CreateMachineOrderAsync.
            if ((curPaymentInfo.Result.MachineObject != "renewal"))
            {
                machineObj = System.Text.Json.JsonSerializer.Deserialize<ExpandoObject>(curPaymentInfo.Result.MachineObject);
            };
            // Get User all payments against order id
            var prevPaymentsInfo = await GetPaymentsByContactIdAndOrderIdAsync(sRequest, ContactId, curPaymentInfo.Result.OrderId);

            // These are earlier payments for the same order that already succeeded and were
            // credited to the wallet.
            List<WelviviaPayment> successPayments = prevPaymentsInfo.Result.Where(w => (w.OrderStatus == "SUCCESS" && w.IsAmtAdjusted == true)).ToList();

            var exp = Exp.Eq(Machine.Property.OrderId.ToString(), curPaymentInfo.Result.OrderId);
            sRequest.Filter(exp);
            var machineInfo = await GetMachinesAsync(sRequest);

            // With a credited payment already present, a missing machine is created straight from
            // this payment's definition without contacting the gateway again.
            if (successPayments.Count > 0)
            {
                if (machineInfo.Result.Count == 0)
                {
                    var machineResponse = await CreateMachineOrderAsync(aRequest, machineObj);
                    if (machineResponse.Status == ResponseStatus.Error)
                    {
                        return ActionResponse.CreateErrorResponse("404", machineResponse.Message);
                    }
                    return ActionResponse.CreateSuccessResponse("200", machineResponse.Result);
                }
                else if (((machineInfo.Result.Count > 0 && !IsRenewal) || curPaymentInfo.Result.IsAmtAdjusted))
                {
                    return ActionResponse.CreateErrorResponse("404", "Amount already adjusted to wallet");
                }
            }

            //To make other waiting orders as onhold
            List<WelviviaPayment> olderActivePayments = prevPaymentsInfo.Result.Where(w => w.OrderStatus == "ACTIVE" && w.IsAmtAdjusted == false && w.RefOrderId != RefOrderId).ToList();
            if (olderActivePayments.Count > 0)
            {
                // Every other ACTIVE, unadjusted payment for this order is set to ONHOLD in a
                // single UPDATE keyed by PaymentId.
                var paymentIds = olderActivePayments.Select(s => s.PaymentId).ToList();
                updValues.Add("orderstatus", "ONHOLD");
                updValues.Add("isamtadjusted", false);
                var updQry = new Update("bizgazewelvivia_payments").Values(updValues)
                    .Where(Exp.In(WelviviaPayment.Property.PaymentId.ToString(), paymentIds));
                await _repository.ExecuteAsync(aRequest, updQry);
                // A fresh dictionary is needed because Dictionary.Add throws on a duplicate key,
                // and "isamtadjusted" and "orderstatus" are added again below.
                updValues = new Dictionary<string, object>();
            }

            // The machine order is moved to stage 6 before the payment row is saved; a failure
            // there returns without recording the gateway status.
            if (paymentResponse[0]["payment_status"].ToString() == "SUCCESS")
            {
                updValues.Add("isamtadjusted", true);
                var machineResponse = await UpdateMachineOrderStageAsync(aRequest, curPaymentInfo.Result.OrderId, 6);
                if (machineResponse.Status == ResponseStatus.Error)
                {
                    return ActionResponse.CreateErrorResponse("404", machineResponse.Message);
                }
            }
            else
            {
                updValues.Add("isamtadjusted", false);
            }

            // The gateway's payment_status text is stored unchanged as the row's order status.
            updValues.Add("orderstatus", paymentResponse[0]["payment_status"].ToString());
            var paymentResponseString = System.Text.Json.JsonSerializer.Serialize(paymentResponse);
            // Stripping the outer brackets stores the single gateway object rather than an array,
            // e.g. [{"x":1}] becomes {"x":1}.
            updValues.Add("paymentresponse", paymentResponseString.TrimStart('[').TrimEnd(']'));
            // The bank reference is written only when the gateway sends one with a non-empty
            // value.
            if (paymentResponse[0].ContainsKey("bank_reference") && !string.IsNullOrEmpty(Convert.ToString(paymentResponse[0]["bank_reference"])))
            {
                updValues.Add("bankreference", paymentResponse[0]["bank_reference"].ToString());
            }

            // The current payment is updated by PaymentId so that only this row changes.
            var updPaymentQry = new Update("bizgazewelvivia_payments").Values(updValues)
                .Where(Exp.Eq(WelviviaPayment.Property.PaymentId.ToString(), curPaymentInfo.Result.PaymentId));
            var updPaymentResp = await _repository.ExecuteAsync(aRequest, updPaymentQry);
            if (updPaymentResp.Status == ResponseStatus.Error)
            {
                return ActionResponse.CreateErrorResponse("404", "Failed to update payment status");
            }

            // A failed payment is saved first, then the machine order is moved to stage 2 and an
            // error is returned.
            if (paymentResponse[0]["payment_status"].ToString() == "FAILED")
            {
                var machineResponse = await UpdateMachineOrderStageAsync(aRequest, curPaymentInfo.Result.OrderId, 2);
                if (machineResponse.Status == ResponseStatus.Error)
                {
                    return ActionResponse.CreateErrorResponse("404", machineResponse.Message);
                }
                return ActionResponse.CreateErrorResponse("404", "Payment failed in payment gateway");
            }
            // Any status other than SUCCESS or FAILED has already been saved; no wallet credit or
            // machine action happens for it.
            if (paymentResponse[0]["payment_status"].ToString() != "SUCCESS")
            {
                return ActionResponse.CreateErrorResponse("404", "Payment not completed in payment gateway");
            }
            // The wallet credit uses payout type 1 and the stored TotalAmount, and is tied to this
            // contact and reference order.
            IDictionary<string, object> walletAmountPrms = new ExpandoObject();
            walletAmountPrms["walletpayouttype"] = 1;
            walletAmountPrms["walletgroupid"] = curPaymentInfo.Result.WalletGroupId;
            walletAmountPrms["orderamount"] = curPaymentInfo.Result.TotalAmount;
            walletAmountPrms["contactid"] = ContactId;
            walletAmountPrms["reforderid"] = RefOrderId;
            walletAmountPrms["paymentdescription"] = "Amount credited to the wallet after payment";

            var smRes = await UpdateWalletAmountAsync(aRequest, walletAmountPrms as ExpandoObject);
            if (smRes.Status == ResponseStatus.Error)
            {
                return ActionResponse.CreateErrorResponse("404", smRes.Message);
            }

            // A new purchase creates its machine from the stored definition only after the wallet
            // has been credited.
            if (!IsRenewal)
            {
                var machineResponse = await CreateMachineOrderAsync(aRequest, machineObj);
                if (machineResponse.Status == ResponseStatus.Error)
                {
                    return ActionResponse.CreateErrorResponse("404", machineResponse.Message);
                }
                return ActionResponse.CreateSuccessResponse("200", machineResponse.Result);
            }

            // A renewal applies to the first machine found for the order, so at least one machine
            // must already exist.
            var renewalResponse = await MachineRenewalAsync(aRequest, machineInfo.Result[0].MachineId);
            if (renewalResponse.Status == ResponseStatus.Error)
            {
                return ActionResponse.CreateErrorResponse("404", renewalResponse.Message);
            }
            return ActionResponse.CreateSuccessResponse("200", renewalResponse.Result);
        }
        //To get all payments by contact id and order id
        public async Task<SelectResponse<List<WelviviaPayment>>> GetPaymentsByContactIdAndOrderIdAsync(SelectRequest sRequest, long ContactId, long OrderId)
        {
            // Both contact id and order id must match; the result includes every status, which the
            // status check filters itself.
            var exp = Exp.And(Exp.Eq(WelviviaPayment.Property.ContactId.ToString(), ContactId), Exp.Eq(WelviviaPayment.Property.OrderId.ToString(), OrderId));
            sRequest.Filter(exp);
            return await GetListAsync<WelviviaPayment>(sRequest);
        }
    }
}
