/*
 * Handles paid actions on hired machines: renewing a machine from its wallet or through a payment
 * link, retrying an unfinished order payment, building a session identity for the parent tenant's
 * anonymous user, and requesting a single machine backup and recording it. Renewal reads the
 * machine, its wallet and the contact's currency before opening a transaction, then either creates
 * a payment link for the shortfall or debits the wallet, moves the due dates, invoices and
 * restarts an on-hold machine. Inside that transaction, every failure rolls back and every success
 * commits only when StartedLocal is set. The backup flow calls an integration service, checks its
 * exit status, then looks up the backup app, its series and its form before saving a record.
 */
using Bizgaze.Transact.Invoices.Enums;
using Bizgaze.Transact.Invoices.Requests;
using Bizgaze.Transact.Orders.Infos;
using Bizgaze.Transact.Orders.Requests;
using Bizgaze.Transact.Wallets.Infos;
using Bizgaze.Transact.Wallets.Requests;
using Welvivia.Enums;
using Welvivia.Infos;
using Welvivia.Managers;
using System.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Net.Mail;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using Unibase.Core;
using Unibase.Data.Expressions;
using Unibase.Data.Sql;
using Unibase.Configurations;
using Unibase.Helpers.EmailHelper;
using Unibase.Helpers.FileHelper;
using Unibase.Platform;
using Unibase.Platform.Apps.Infos;
using Unibase.Platform.Apps.Managers;
using Unibase.Platform.Common.Managers;
using Unibase.Platform.Data;
using Unibase.Platform.DataSources.Attributes;
using Unibase.Platform.DataSources.Requests;
using Unibase.Platform.Forms.Managers;
using Unibase.Platform.Forms.Requests;
using Unibase.Platform.Integrations.Managers;
using Unibase.Platform.Integrations.Requests;
using Unibase.Platform.Managers;
using Unibase.Platform.Membership;
using Unibase.Platform.Membership.Managers;
using Unibase.Platform.Series.Managers;
using Unibase.Security.Principal;
using static Welvivia.Infos.Machine;
using static System.Net.Mime.MediaTypeNames;

namespace Welvivia.Managers
{
    partial class WelviviaManager : BaseManager, IWelviviaManager
    {

        #region Machine Renewal

        /// <summary>
        /// Renews one machine for another tenure period. The amount due comes from the machine
        /// record. If the wallet holds less, only a payment link for the shortfall is made and
        /// nothing is debited or extended here. Otherwise the full amount is debited and the due
        /// date moves forward.
        /// </summary>
        [ActionMethod(UniqueName = "bizgaze_welvivia_servers_paymentrenewal", ModuleName = "machines", MethodName = "machinerenewal", ApiName = "Machine Renewal", PackageName = "welvivia", AppName = "hireserver", Description = "Renewal of  machine", ParamName1 = "machineid")]
        public async Task<ActionResponse> MachineRenewalAsync(ActionRequest aRequest, long MachineId)
        {
            SelectRequest sRequest = SelectRequest.FromRequest(aRequest);
            ActionResponse response = new ActionResponse();
            // A missing machine returns 404 before any transaction is opened, so early exits need
            // no rollback.
            var machineInfo = await GetMachineByMachineIdAsync(sRequest, MachineId);
            if (machineInfo.Result == null)
            {
                return ActionResponse.CreateErrorResponse("404", "Machine info doesn't exists"); ;
            }
            // UserId serves as the contact id for currency and wallet debit, and DueAmount is
            // treated as the whole order amount.
            var walletId = machineInfo.Result.WalletId;
            var contactId = machineInfo.Result.UserId;
            var orderAmount = machineInfo.Result.DueAmount;
            var walletResp = await GetWalletByWalletIdAsync(sRequest, walletId);
            // Both a failed status and a null result are rejected, because a successful lookup can
            // still return no wallet.
            if (walletResp.Status == ResponseStatus.Failure || walletResp.Result == null)
            {
                return ActionResponse.CreateErrorResponse("404", walletResp.Message);
            }
            var walletValue = walletResp.Result.WalletValue;
            var walletGroup = walletResp.Result.WalletGroupId;
            // The currency is resolved from the contact, not the wallet; only the first returned
            // row is used, parsed through its string form.
            var currency = await GetCurrencyInfoAsync(sRequest, contactId);
            if (currency.Result == null || currency.Result.Rows.Count == 0)
            {
                return ActionResponse.CreateErrorResponse("404", "Invalid currency type");
            }
            long currencyId = Convert.ToInt64(currency.Result.Rows[0]["currencyid"].ToString());
            // Commit and rollback below run only when StartedLocal is set; otherwise the
            // transaction is left to whoever began it.
            using (var reqTran = await aRequest.BeginTransactionAsync())
            {
              
                    // Example: due 500 and wallet 120.75 gives a link for 379.25. Equal values
                    // take the debit branch, since the test is strictly less than.
                    if (walletValue < orderAmount)
                    {
                        // Both the shortfall and the full amount are passed, so the payment side
                        // knows what the wallet is expected to cover.
                        IDictionary<string, object> paymentLinkData = new ExpandoObject();
                        paymentLinkData["orderamount"] = Math.Round(orderAmount - walletValue, 2);//orderamount to pay as from wallet
                        paymentLinkData["currencytypeid"] = currencyId;
                        paymentLinkData["contactid"] = machineInfo.Result.UserId;
                        paymentLinkData["walletgroupid"] = walletGroup;
                        paymentLinkData["walletid"] = walletId;
                        paymentLinkData["iswalletcredit"] = false;
                        paymentLinkData["orderid"] = machineInfo.Result.OrderId;
                        paymentLinkData["totalorderamount"] = orderAmount;
                        // machineobj and paymentfor both carry the literal renewal marker, whereas
                        // the retry path passes the stored machine object instead.
                        paymentLinkData["machineobj"] = "renewal";
                        paymentLinkData["machinetype"] = machineInfo.Result.MachineType;
                        paymentLinkData["paymentfor"] = "renewal";
                        // In this branch the due date is not moved and no invoice is raised; only
                        // the link result is returned.
                        var PaymentResp = await GeneratePaymentLinkAsync(aRequest, paymentLinkData as ExpandoObject);
                        if (PaymentResp.Status == ResponseStatus.Failure)
                        {
                            if (reqTran.StartedLocal)
                            {
                                await aRequest.RollbackTransactionAsync();
                            }
                            return ActionResponse.CreateErrorResponse("404", PaymentResp.Message);
                        }
                        // Commits whatever the link generation wrote inside this transaction
                        // before the link is handed back.
                        if (reqTran.StartedLocal)
                        {
                            await aRequest.CommitTransactionAsync();
                        }
                        return ActionResponse.CreateSuccessResponse("200", PaymentResp.Result);
                    }
                    else
                    {
                        // The full due amount is debited, not the difference, because this branch
                        // is only reached when the wallet covers it.
                        IDictionary<string, object> walletUpdateData = new ExpandoObject();
                        walletUpdateData["walletpayouttype"] = 2;
                        walletUpdateData["walletgroupid"] = walletGroup;
                        walletUpdateData["orderamount"] = orderAmount;
                        walletUpdateData["contactid"] = contactId;
                        walletUpdateData["paymentdescription"] = "Amount Debited For Renewal Of Machine";
                        var PaymentResp = await UpdateWalletAmountAsync(aRequest, walletUpdateData as ExpandoObject);
                        if (PaymentResp.Status == ResponseStatus.Failure)
                        {
                            if (reqTran.StartedLocal)
                            {
                                await aRequest.RollbackTransactionAsync();
                            }
                            // The service message is appended with no separator after the fixed
                            // text.
                            return ActionResponse.CreateErrorResponse("404", "Failed To Update Wallet Amount At Payment Renewal" + PaymentResp.Message);
                        }
                        // The tenure is read after the debit, so an unknown tenure rolls the debit
                        // back with the transaction.
                        var tenureTypeInfo = await GetTenureTypeByIdAsync(sRequest, machineInfo.Result.TenureTypeId);
                        if (tenureTypeInfo.Result == null || tenureTypeInfo.Result.Rows.Count == 0)
                        {
                            if (reqTran.StartedLocal)
                            {
                                await aRequest.RollbackTransactionAsync();
                            }
                            return ActionResponse.CreateErrorResponse("404", "Invalid tenure");
                        }
                        // Targets the existing machine row by machineid; IsNewEntity false makes
                        // SaveAsync an update of that row.
                        EntityOptions entityOptions = new EntityOptions
                        {
                            IsIdentity = true,
                            IsNewEntity = false,
                            TableName = "bizgazewelvivia_machines",
                            PkColumn = "machineid",
                            IsExcludeFromAudit = false,
                            Id = machineInfo.Result.MachineId
                        };
                        Dictionary<string, object> updateMachine = new Dictionary<string, object>();
                        // Tenure names are compared case-insensitively with the enum names.
                        // Monthly adds one month to the old due date and sets the on-hold date
                        // three days after the new due date. AddMonths clamps to the month's last
                        // valid day, so a due day of 31 becomes 30 in a 30-day month.
                        if (tenureTypeInfo.Result.Rows[0]["tenuretypename"].ToString().ToLower() == TenureType.Monthly.ToString().ToLower())
                        {
                            updateMachine.Add("duedate", machineInfo.Result.DueDate.AddMonths(1));
                            updateMachine.Add("onholdeddate", machineInfo.Result.DueDate.AddMonths(1).AddDays(3));
                        }
                        else if (tenureTypeInfo.Result.Rows[0]["tenuretypename"].ToString().ToLower() == TenureType.Annually.ToString().ToLower())
                        {
                            // Annual renewal adds twelve months. A tenure matching neither name
                            // leaves both dates unchanged, and only versionguid is saved after the
                            // debit.
                            updateMachine.Add("duedate", machineInfo.Result.DueDate.AddMonths(12));
                            updateMachine.Add("onholdeddate", machineInfo.Result.DueDate.AddMonths(12).AddDays(3));
                        }
                        // The version guid read with the machine is sent back alongside the
                        // changed columns.
                        updateMachine.Add("versionguid", machineInfo.Result.VersionGuid);
                        var machineUpdate = await _repository.SaveAsync(aRequest, entityOptions, updateMachine);
                        if (machineUpdate.Status == ResponseStatus.Failure)
                        {
                            if (reqTran.StartedLocal)
                            {
                                await aRequest.RollbackTransactionAsync();
                            }
                            return ActionResponse.CreateErrorResponse("404", machineUpdate.Message);
                        }

                        // Only MachineType.Machine raises a sales invoice, linked through the
                        // machine's order id; other types skip invoicing.
                        if (machineInfo.Result.MachineType == (int)MachineType.Machine)
                        {
                            var invoiceResponse = await CreateInvoiceForMachineAsync(aRequest, machineInfo.Result.OrderId);
                            if (invoiceResponse.Status == ResponseStatus.Failure)
                            {
                                if (reqTran.StartedLocal)
                                {
                                    await aRequest.RollbackTransactionAsync();
                                }
                                return ActionResponse.CreateErrorResponse("404", "Failed To Create Sales Invoice At Payment Renewal : -" + invoiceResponse.Message);
                            }
                        }
                        // A machine that was on hold is started again through MachineActionAsync
                        // within the same transaction, so a failed start also reverses the debit
                        // and the date change.
                        if (machineInfo.Result.RefStatusId == (int)MachineStatus.OnHold)
                        {
                            response = await MachineActionAsync(aRequest, MachineId, (int)MachineStatus.Start, false);
                            if (response.Status == ResponseStatus.Failure)
                            {
                                if (reqTran.StartedLocal)
                                {
                                    await aRequest.RollbackTransactionAsync();
                                }
                                return ActionResponse.CreateErrorResponse("404", response.Message);
                            }
                        }

                        // Reached only after debit, date update, optional invoice and optional
                        // restart all succeed.
                        if (reqTran.StartedLocal)
                        {
                            await aRequest.CommitTransactionAsync();
                        }
                        return ActionResponse.CreateSuccessResponse("200", $"Payment For Renewal is success");
                    }

            }
        }

        #endregion Machine Renewal


        #region Retry payment for the order 

        /// <summary>
        /// Resumes payment for an order identified by its reference order id and contact. If the
        /// wallet now covers the total, the machine order is created from the stored machine
        /// object; otherwise a new payment link for the shortfall is issued.
        /// </summary>
        [ActionMethod(UniqueName = "bizgaze_welvivia_servers_retrypayment", ModuleName = "machines", MethodName = "retrypaymentfororder", ApiName = "Retry Payment", PackageName = "welvivia", AppName = "hireserver", Description = "To Check Payment Status and create machine", ParamName1 = "reforderid", ParamName2 = "contactid")]
        public async Task<ActionResponse> RetryPaymentForOrderAsync(ActionRequest request, string RefOrderId, long ContactId)
        {
            SelectRequest sRequest = SelectRequest.FromRequest(request);
            // Both the reference id and the contact must match for a payment to be found.
            var pInfo = await GetPaymentByRefOrderIdAsync(sRequest, RefOrderId, ContactId);
            if (pInfo.Result == null)
            {
                return ActionResponse.CreateErrorResponse("404", "Payment info doesn't exists");
            }
            // The status check is an exact, case-sensitive match on SUCCESS; an adjusted amount
            // also counts as paid.
            if (pInfo.Result.OrderStatus == "SUCCESS" || pInfo.Result.IsAmtAdjusted == true)
            {
                return ActionResponse.CreateErrorResponse("404", "Payment is already done for this order");
            }
            // Rejected here, so the same test in the else branch below is never reached with a
            // zero order id.
            if (pInfo.Result.OrderId == 0)
            {
                return ActionResponse.CreateErrorResponse("404", "There is no order for this payment");
            }
            // Compares the stored wallet value with the order total; equal values go to machine
            // creation.
            if (pInfo.Result.WalletValue < pInfo.Result.TotalOrderAmount)
            {
                var paymentsByContactIdAndOrderId = await GetPaymentsByContactIdAndOrderIdAsync(sRequest, pInfo.Result.ContactId, pInfo.Result.OrderId);
                // Picks payments for the same contact and order whose trimmed status is exactly
                // ACTIVE and whose amount is not adjusted. Only their ids are kept for the update.
                var paymentIdList = paymentsByContactIdAndOrderId.Result.Where(w => w.OrderStatus.Trim() == "ACTIVE" && w.IsAmtAdjusted == false).ToList().Select(s => s.PaymentId).ToList();
                // The update is skipped on an empty list, so no statement is built with an empty
                // IN filter.
                if (paymentIdList.Count > 0)
                {

                    // Moves all those payments to ONHOLD in one statement before the new link is
                    // generated. isamtadjusted stays false.
                    var command = new Update("bizgazewelvivia_payments")
                     .Values(new Dictionary<string, object>()
                     {
                    {"orderstatus", "ONHOLD" },
                    { "isamtadjusted",false }
                     })
                    .Where(Exp.In(WelviviaPayment.Property.PaymentId.ToString(), paymentIdList));
                    // Runs without an explicit transaction, so these status changes remain even if
                    // link generation then fails.
                    var updateResp = await _repository.ExecuteAsync(request, command);
                    if (updateResp.Status == ResponseStatus.Failure)
                    {
                        return ActionResponse.CreateErrorResponse("404", "Failed to update payment status");
                    }
                }
                // Example: total 1000 and wallet 250.5 gives a link for 749.5, rounded to two
                // places.
                var amt = Math.Round(pInfo.Result.TotalOrderAmount - pInfo.Result.WalletValue,2);
                IDictionary<string, object> paymentLinkData = new ExpandoObject();
                paymentLinkData["orderamount"] = amt;//orderamount to pay as from wallet
                paymentLinkData["currencytypeid"] = pInfo.Result.CurrencyId;
                paymentLinkData["machineobj"] = pInfo.Result.MachineObject;
                paymentLinkData["orderid"] = pInfo.Result.OrderId;
                paymentLinkData["contactid"] = pInfo.Result.ContactId;
                paymentLinkData["walletgroupid"] = pInfo.Result.WalletGroupId;
                paymentLinkData["walletid"] = pInfo.Result.WalletId;
                paymentLinkData["iswalletcredit"] = false;
                paymentLinkData["totalorderamount"] = pInfo.Result.TotalOrderAmount;
                // Unlike renewal, no paymentfor or machinetype keys are sent; machineobj is the
                // stored value from the payment record.
                var paymentResp = await GeneratePaymentLinkAsync(request, paymentLinkData as ExpandoObject);
                if (paymentResp.Status == ResponseStatus.Failure)
                {
                    return ActionResponse.CreateErrorResponse("404", paymentResp.Message);
                }
                return ActionResponse.CreateSuccessResponse("200", paymentResp.Result);
            }
            else
            {
                if (pInfo.Result.OrderId == 0)
                {
                    return ActionResponse.CreateErrorResponse("404", "Order id is zero for this order");
                }
                if (string.IsNullOrEmpty(pInfo.Result.MachineObject))
                {
                    return ActionResponse.CreateErrorResponse("404", "Machine object is empty for this order");
                }
                // MachineObject must hold JSON for an object; text that is not valid JSON makes
                // the deserializer throw instead of returning an error response.
                ExpandoObject serverConfig = JsonSerializer.Deserialize<ExpandoObject>(pInfo.Result.MachineObject);
                var response = await CreateMachineOrderAsync(request, serverConfig);
                if (response.Status == ResponseStatus.Failure)
                {
                    return ActionResponse.CreateErrorResponse("404", response.Message);
                }
                // Only the message is passed here, unlike the other success responses that also
                // carry a code.
                return ActionResponse.CreateSuccessResponse(response.Message);
            }
        }
        #endregion Retry payment for the order 

        #region CreateParentUserIdentityForParentDefaultUser
        /// <summary>
        /// Builds a usable session identity for the anonymous user of the parent tenant whose name
        /// is read from configuration. The lookups run under an empty identity. It returns null
        /// when either the user or its identity is not found.
        /// </summary>
        public async Task<AppIdentity> WelviviaGenerateIdentityForParentAnonymousUserAsync()
        {
            string parentTenantname = ConfigurationRegistry.Configuration["TemplateSettings:HireserverTenantName"];
            SelectRequest srequest = new SelectRequest() { Identity = new AppIdentity("", 0) };
            var tenant = await _commonManager.GetTenantByNameAsync(srequest, parentTenantname);
            // tenant.Result is used directly, so the configured tenant name must resolve to a
            // tenant.
            var res = await _userManager.GetParentAnonymousUserAsync(srequest, tenant.Result.TenantId);

            if (res.Result != null)
            {
                var appIdentity = new AppIdentity(res.Result.UserName, 0);
                // The identity built above is replaced by the one returned from the identity
                // manager, and the null check applies to that result.
                appIdentity = await _identityManager.GetIdentityAsync(srequest, res.Result.UserName);
                if (appIdentity == null)
                {
                    return null;
                }
                // A fresh session id is generated and the identity is registered in
                // IdentityRegistry under it, so later lookups by that session id find this
                // identity.
                appIdentity.SessionId = Guid.NewGuid().ToString();
                // The tenant is replaced with a new Tenant carrying only this cluster code.
                appIdentity.Tenant = new Tenant() { ClusterCode = "#0000" };
                IdentityRegistry.AddIdentitySession(appIdentity.SessionId, appIdentity);
                appIdentity.ConfigureSettings();
                appIdentity.ConfigureSettings();
                return appIdentity;
            }
            return null;
        }
        #endregion CreateParentUserIdentityForParentDefaultUser


        #region Single Machine Backup

        /// <summary>
        /// Requests a backup of one machine from an integration service and records the returned
        /// task in the machines backup form. The service call happens first, so a later lookup or
        /// save failure does not undo the requested backup.
        /// </summary>
        [ActionMethod(UniqueName = "bizgaze_welvivia_servers_singlemachinebackup", ModuleName = "machines", MethodName = "createsinglemachinebackup", ApiName = "SingleMachineBackup", PackageName = "welvivia", AppName = "hireserver", Description = "To Backup Single Machine", ParamName1 = "machineid")]

        public async Task<ActionResponse> CreateSingleMachineBackup(ActionRequest request, long MachineId)
        {
            SelectRequest sRequest = SelectRequest.FromRequest(request);
            var machineInfo = await GetMachineByMachineIdAsync(sRequest, MachineId);
            if (machineInfo.Result == null)
            {
                return ActionResponse.CreateErrorResponse("404", "Machine info does not exists");
            }

            // The payload names the machine's VM id and the target storage, both as strings.
            IDictionary<string, dynamic> updateService = new ExpandoObject();
            updateService["vmid"] = machineInfo.Result.VMID.ToString();
            updateService["storage"] = "backup";
            // The cluster is found from the machine; its id becomes location and the machine's
            // host name becomes node.
            var clusterInfo = await GetClusterByMachineIdAsync(SelectRequest.FromRequest(request), MachineId);
            if (clusterInfo == null || clusterInfo.Result == null)
            {
                return ActionResponse.CreateErrorResponse("404", "No cluster selected in server of current machine");
            }
            var executeService = new ExecuteService();
            Dictionary<string, object> dict = new Dictionary<string, object>
                {
                 { "location", clusterInfo.Result.ClusterId.ToString() },{ "node", machineInfo.Result.HostName.ToString() }
                };
            executeService.SetOptions = new SetApiOptions() { Parameters = dict, };
            // ParentResult holds a single item: the same location and node dictionary serialized
            // as JSON.
            executeService.ParentResult = new List<dynamic>();
            executeService.ParentResult.Add(JsonSerializer.Serialize(dict));

            executeService.PayLoad = updateService as ExpandoObject;
            var backupResp = await _integrationManager.ExecuteRequestByServiceCodeAsync(request, "proxmoxdc_createbackup", executeService);
            if (backupResp.Status == ResponseStatus.Failure)
            {
                return ActionResponse.CreateErrorResponse("404", backupResp.Message + "- in Create Single Machine Backup");
            }
            // The service result is parsed as a JSON object. Its exitstatus must be present and
            // exactly OK. Any other text is returned as the error, and a missing or empty value
            // has its own error.
            var schedTask = JsonSerializer.Deserialize<Dictionary<string, dynamic>>(backupResp.Result.ToString());
            string exitStatus = schedTask.TryGetValue("exitstatus", out object exitStatusValue) ? exitStatusValue.ToString() : null;
            if (!string.IsNullOrEmpty(exitStatus))
            {
                if (exitStatus != "OK")
                {
                    return ActionResponse.CreateErrorResponse("404", exitStatus + " - in create machine backup");
                }
            }
            else
            {
                return ActionResponse.CreateErrorResponse("404", "Exit status not found in create machine backup");
            }

            //get MachinesBackups app to save data in machine backup form
            var appInfo = await _appManager.GetInstalledAppsAsync(sRequest, "Bizgaze_WelviVia_Servers_MachinesBackups_App_MachinesBackups");
            // Only the status is checked; the first installed app in the result is then used for
            // its id and title.
            if (appInfo.Status == ResponseStatus.Failure)
            {
                return ActionResponse.CreateErrorResponse("404", "MachinesBackups App does not exist");
            }
            //get series info to save data in machine backup form
            var seriesInfo = await _seriesManager.GetSeriesByInstallAppIdAsync(sRequest, appInfo.Result[0].InstalledAppId);
            // The series for that installed app supplies the seriesid saved with the record.
            if (seriesInfo.Status == ResponseStatus.Failure)
            {
                return ActionResponse.CreateErrorResponse("404", "seriesinfo does not exist for " + appInfo.Result[0].AppTitle);
            }

            //get machines backup form info to save data 
            var formInfo = await _formManager.GetFormAsync(sRequest, "Bizgaze_WelviVia_Servers_MachinesBackups_App_MachinesBackups_CreateForm");
            // The form is looked up by its unique name and its FormId is used for the save.
            if (formInfo.Status == ResponseStatus.Failure)
            {
                return ActionResponse.CreateErrorResponse("404", "machines backup form doesnot exist");
            }

            //now save the machine backup form data 
            IDictionary<string, dynamic> mbackupData = new ExpandoObject();
            // Id-like fields are sent as the string 0, while machineid carries the real machine
            // id.
            mbackupData.Add("machineid_machinename", "0");
            mbackupData.Add("machinebackupid", "0");
            // The backup date is the current UTC time at request, not when the service task
            // finishes.
            mbackupData.Add("backupdate", DateTime.UtcNow);
            // Example: a machine named web01 gives the file name web01_backup.
            mbackupData.Add("backupfilename", machineInfo.Result.MachineName + "_backup");
            mbackupData.Add("machineid", MachineId);
            // The upid key from the service response is stored as processid; a response without it
            // throws here, after the backup was already requested.
            mbackupData.Add("processid", schedTask["upid"].ToString());
            mbackupData.Add("code", "0");
            mbackupData.Add("seriesid", seriesInfo.Result[0].SeriesId);

            // The record is saved through the dynamic form, so form-level handling applies to
            // these values.
            var saveFormResponse = await _formManager.SaveDynamicFormAsync(request, formInfo.Result.FormId, mbackupData as ExpandoObject);
            if (saveFormResponse.Status == ResponseStatus.Failure)
            {
                return ActionResponse.CreateErrorResponse("404", saveFormResponse.Message);
            }
            return ActionResponse.CreateSuccessResponse("200", $"Single Machine Backup Enrolled successfully");
        }
        #endregion

    }
}
