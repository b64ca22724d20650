/*
 * Credits a contact's wallet with a gateway payment made for an order. It checks the currency
 * type, finds the wallet group when none is given, and loads the contact's wallet and the order's
 * stored payment. It then asks an integration service for the gateway's payment status. On
 * success, one transaction adds the order amount to the wallet, marks the payment as adjusted and
 * records a payout entry, rolling back when any of these steps fails.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Bizgaze.CRM.Contacts;
using Bizgaze.CRM.Contacts.Infos;
using Bizgaze.Transact;
using Bizgaze.Transact.Orders.Enums;
using Bizgaze.Transact.Orders.Infos;
using Bizgaze.Transact.Orders.Requests;
using Bizgaze.Transact.Payments.Enums;
using Bizgaze.Transact.Wallets.Infos;
using Bizgaze.Transact.Wallets.Requests;
using Welvivia.Infos;
using Welvivia.Requests;
using Unibase.Data.Expressions;
using Unibase.Data.Sql;
using Unibase.Helpers.EmailHelper;
using Unibase.Helpers;
using Unibase.Platform.Data;
using Unibase.Platform.Managers;
using Unibase.Platform.Integrations;
using Unibase.Platform.Integrations.Requests;
using System.Dynamic;
using System.Data;
using Unibase.Core;
using Unibase.Helpers.FileHelper;
using System.Data.Common;
using System.Text.Json;

namespace Welvivia.Managers
{
    internal partial class WelviviaManager : BaseManager, IWelviviaManager
    {
        /// <summary>
        /// Reads reforderid, currencytypeid, walletgroupid and contactid from obj. A missing key
        /// throws from the dictionary indexer, and a non-numeric id throws from Convert.ToInt64.
        /// Every failure that is handled returns an error response with code "404".
        /// </summary>
        public async Task<ActionResponse> GetWelviviaPaymentDetailsAsync(ActionRequest aRequest, ExpandoObject obj)    
        {
            var request = SelectRequest.FromRequest(aRequest);
            IDictionary<string, object> objValues = obj;
            string orderId = objValues["reforderid"].ToString();
            long currencyTypeId = Convert.ToInt64(objValues["currencytypeid"].ToString());
            long walletGroupId = Convert.ToInt64(objValues["walletgroupid"].ToString());
            var contactId = Convert.ToInt64(objValues["contactid"].ToString());
            //verify if the currency type is not 0 and if of valid currency type 
            var currencyResponse = await GetCurrencyTypeAsync(request, currencyTypeId);

            // A null result and an empty table are both treated as an unknown currency type.
            if (currencyResponse.Result == null || currencyResponse.Result.Rows.Count == 0)
            {
                return ActionResponse.CreateErrorResponse("404", "Invalid currency type");
            }

            //Check and get wallet group id for the given currencyTypeId
            if (walletGroupId == 0)
            {
                // A walletGroupId of 0 means none was supplied, so the group is looked up from the
                // currency type.
                walletGroupId = await GetWalletGroupByCurrencyTypeIdAsync(request, currencyTypeId);
            }

            var intergrationRequest = new ExecuteService();
            
            //Check if wallet exists based on iwallet, currency type, contactId
            var walletResponse = await GetWalletByContactIdAndGroupIdAsync(request,contactId, walletGroupId);

            if (walletResponse.Result == null) 
                return ActionResponse.CreateErrorResponse("404", "No wallet found");

            // check if any payment exists for the order
            var orderPaymentResponse = await GetPaymentByRefOrderIdAsync(request, orderId, contactId);

            if (orderPaymentResponse.Result == null) 
                return ActionResponse.CreateErrorResponse("404", "Payment info doesn't exists");

            // A payment already flagged as adjusted was credited before, so repeated calls for the
            // same order stop here.
            if (orderPaymentResponse.Result.IsAmtAdjusted)
                return ActionResponse.CreateErrorResponse("404", "Payment already added to wallet");

            // Increases the wallet amount only when the intgeration is successful 
            IDictionary<string, object> objService = new ExpandoObject();
            objService["orderid"] = orderId;

            // The gateway lookup receives only the order id as its payload.
            intergrationRequest.PayLoad = (ExpandoObject)objService;

            var paymentDetailsresponse = await _integrationManager
                    .ExecuteRequestByServiceCodeAsync(aRequest,"welviviapaymentgateway_getwelviviapaymentdetails", intergrationRequest);

            if (paymentDetailsresponse.Status == ResponseStatus.Error)
                return ActionResponse.CreateErrorResponse("404", $"{paymentDetailsresponse.Message} - in getwelviviapaymentdetails");

            // The service result is parsed as a JSON array of objects, and only the first entry is
            // read.
            var parsedResult = JsonSerializer.Deserialize(paymentDetailsresponse.Result.ToString(), typeof(List<Dictionary<string, object>>)) as List<Dictionary<string, object>>;

            // ToUpper makes the check case-insensitive, so "success" and "Success" also pass.
            if (parsedResult[0]["payment_status"].ToString().ToUpper() == "SUCCESS")
            {
                decimal paymentAmount = Convert.ToDecimal(parsedResult[0]["order_amount"].ToString());
                // The rounded value is the base for the new balance and for the payout record; for
                // example, 100.456 becomes 100.46, and with a payment of 50 the balance becomes
                // 150.46.
                decimal walletValue = Math.Round(walletResponse.Result.WalletValue,2); 

                using (await aRequest.BeginTransactionAsync())
                {
                    // As the second operation depends on the first to succeed, check the response and rollback and return
                    var walletUpdateResponse = 
                        
                        await _repository.ExecuteAsync(aRequest, new Unibase.Data.Sql.Update("bizgazetransact_wallets")
                            .Value(Bizgaze.Transact.Wallets.Infos.Wallet.Property.WalletValue.ToString(), Math.Round(walletValue + paymentAmount, 2))
                            .Where(Exp.Eq(Bizgaze.Transact.Wallets.Infos.Wallet.Property.WalletId.ToString(), walletResponse.Result.WalletId) & Exp.Eq(Bizgaze.Transact.Wallets.Infos.Wallet.Property.WalletValue.ToString(), walletResponse.Result.WalletValue))
                        );

                    // The update matches the wallet's unrounded value as it was first read. If
                    // another writer changed the balance in the meantime, zero rows are affected
                    // and the credit is rolled back rather than overwriting that change.
                    if (walletUpdateResponse.Status == ResponseStatus.Error || Convert.ToInt32(walletUpdateResponse.Result) == 0)
                    {
                        await aRequest.RollbackTransactionAsync();

                        return ActionResponse.CreateErrorResponse("404", "Failed to update wallet amount");
                    }

                    Dictionary<string, object> valuePairs = new Dictionary<string, object>();
                    // The gateway's status text is stored as received, without upper-casing.
                    valuePairs.Add("orderstatus", parsedResult[0]["payment_status"].ToString());

                    // The bank reference is written only when the key exists and its value is not
                    // null.
                    if (parsedResult[0].ContainsKey("bank_reference") && parsedResult[0]["bank_reference"] != null)
                    {
                        valuePairs.Add("bankreference", parsedResult[0]["bank_reference"].ToString());
                    }

                    // Setting the adjusted flag in the same transaction as the credit ties the two
                    // together, so a payment cannot be credited twice.
                    valuePairs.Add("isamtadjusted", true);

                    // update amount adjusted flag on payment update
                    var paymentUpdateResponse = await _repository.ExecuteAsync(aRequest, new Unibase.Data.Sql.Update("bizgazewelvivia_payments")
                        .Values(valuePairs)
                        .Where(Exp.Eq(WelviviaPayment.Property.PaymentId.ToString(),orderPaymentResponse.Result.PaymentId) & Exp.Eq(WelviviaPayment.Property.IsAmtAdjusted.ToString(), false)));

                    // The filter also requires the flag to be false. If a concurrent call flagged
                    // the payment first, zero rows are affected and the wallet credit from this
                    // call is undone as well.
                    if (paymentUpdateResponse.Status == ResponseStatus.Error || Convert.ToInt32(paymentUpdateResponse.Result) == 0)
                    {
                        await aRequest.RollbackTransactionAsync();
                        return ActionResponse.CreateErrorResponse("404", "Failed to update wallet amount");
                    }


                    // add transaction entry for payout request
                    var walletPayoutRequest = new WalletPayoutRequest
                    {
                        PayoutRequestId = 0,
                        ContactId = contactId,
                        RedeemValue = 0,
                        WalletValue = walletValue,
                        PayoutRequestDate = DateTime.UtcNow,
                        RequestType = Bizgaze.Transact.Payments.Enums.PaymentRequestType.Payout,
                        CreditNoteDate = DateTime.UtcNow,
                        PaymentDate = DateTime.UtcNow,
                        PaymentAmount = paymentAmount,
                        WalletId = walletResponse.Result.WalletId,
                        Description = "Amount credited to the wallet after payment",
                        IsSeriesForCredit = true
                    };
                    
                    // The payout entry records the balance from before the credit together with
                    // the paid amount. A failure here rolls back both earlier updates.
                    var walletPayoutResponse = await _walletManager.SaveWalletPayoutRequestAsync(aRequest, walletPayoutRequest);

                    if(walletPayoutResponse.Status == ResponseStatus.Error)
                    {
                        await aRequest.RollbackTransactionAsync();
                        return ActionResponse.CreateErrorResponse("404", "Failed to save wallet payout request");
                    }

                    // The transaction is committed only after the wallet update, the payment flag
                    // and the payout entry have all succeeded.
                    await aRequest.CommitTransactionAsync();

                    return ActionResponse.CreateSuccessResponse($"Amount: {paymentAmount} added to wallet");
                }
                
            }
            else
            {
                // Any status other than success leaves the wallet and the payment row unchanged.
                return ActionResponse.CreateErrorResponse("404", "Please check payment status");
            }
        }
    }
}
