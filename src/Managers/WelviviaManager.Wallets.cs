/*
 * Implements part of the manager that covers key generation, machine operations and wallet and
 * pricing helpers. Machine work goes through the integration manager by service code. Each such
 * call builds an ExecuteService whose options and ParentResult carry the same parameter
 * dictionary, and parses the JSON result string into dictionaries. Mounting an ISO chains several
 * of these calls in a fixed order, stopping the machine first and starting it last, and returns on
 * the first error. Wallet methods read the wallet for a contact and wallet group, then write
 * through the form manager, the repository or the wallet manager, while the lookups query tables
 * directly with the Select builder.
 */
using System;
using Unibase.Platform.Data;
using Unibase.Platform.DataSources.Attributes;
using Unibase.Platform.DataSources.Requests;
using Unibase.Platform.Forms.Managers;
using Unibase.Platform.Managers;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Text.Json;
using System.Threading.Tasks;
using Welvivia.Managers;
using Welvivia.Infos;
using Welvivia.Requests;
using Unibase.Data.Sql;
using Unibase.Data.Expressions;
using Bizgaze.Transact.PriceLists.Managers;
using SshKeyGenerator;
using Bizgaze.Transact.Wallets.Managers;
using Bizgaze.CRM.Contacts.Managers;
using Unibase.Core.Helpers;
using Unibase.Platform.Integrations.Managers;
using Unibase.Platform.Integrations.Requests;
using Bizgaze.Transact.Wallets.Requests;
using Bizgaze.Transact.Wallets.Infos;
using Bizgaze.Transact.Payments.Enums;
using Welvivia.Enums;

namespace Welvivia.Managers
{
    internal partial class WelviviaManager : BaseManager, IWelviviaManager
    {
        /// <summary>
        /// Generates a new 2048-bit key pair on every call and stores nothing. Both keys go back in
        /// one dynamic object under privateKey and publicKey. The count given to the response is
        /// the number of properties, so it is always 2.
        /// </summary>
        [SelectMethod(ApiName = "To get ssh key", AppName = "hireserver", Description = "To get ssh key", UniqueName = "bizgaze_welvivia_servers_getsshkey", MethodName = "getsshkey", ModuleName = "machines", PackageName = "welvivia")]
        public async Task<SelectResponse<object>> GetSshKeyAsync(SelectRequest sRequest)
        {
            var generator = new SshKeyGenerator.SshKeyGenerator(2048);
            var privateKey = generator.ToPrivateKey();
            var publicKey = generator.ToRfcPublicKey("root");
            IDictionary<string, object> obj = new ExpandoObject();
            obj["privateKey"] = privateKey;
            obj["publicKey"] = publicKey;
            return SelectResponse<object>.CreateSuccessResponse("200", obj, obj.Count);
        }

        /// <summary>
        /// Mounts the image of the operating system OsId on the machine reached through ILO and
        /// sets it to boot from CD once. The order is: read the power state, stop the machine if it
        /// is on, look up the OS, check the mount status, eject any inserted media, mount the
        /// image, set a one-time CD boot override, then start the machine. Every failure returns
        /// code 404 with a suffix naming the step, and steps already done are not rolled back.
        /// </summary>
        public async Task<ActionResponse> MountIsoAsync(ActionRequest request, long OsId, string ILO, long MachineId)
        {
            var sRequest = SelectRequest.FromRequest(request);
            var integrationreq = new ExecuteService();
            var Params = new Dictionary<string, object>();
            Params.Add("ilourl", ILO);
            integrationreq.GetOptions = new GetApiOptions { Parameters = Params };
            integrationreq.ParentResult = new List<object>();
            // ParentResult gets the same parameters as a JSON string of the form {"ilourl":
            // value}. Each later integration call repeats this pattern with a fresh request and
            // dictionary.
            integrationreq.ParentResult.Add(JsonSerializer.Serialize(Params));
            var IloInf = await _integrationManager.ExecuteRequestByServiceCodeAsync(request, "redfish_getsysteminfo", integrationreq);
            if (IloInf.Status == Unibase.Platform.Data.ResponseStatus.Error)
            {
                return ActionResponse.CreateErrorResponse("404", IloInf.Message + "- in Bare Metal System Info");
            }
            // The result must be a JSON object string. If the Power key is missing, the code
            // throws instead of returning an error response.
            var PowerStatus = JsonSerializer.Deserialize<Dictionary<string, object>>(IloInf.Result.ToString());
            // Compared as text, so only exactly "On" triggers the stop. Any other value goes
            // straight on to the OS lookup.
            if (PowerStatus["Power"].ToString() == "On")
            {
                var bareMetalPowerOff = await BareMetalActionsAsync(request, MachineId, (int)MachineStatus.Stop, false);
                if (bareMetalPowerOff.Status == Unibase.Platform.Data.ResponseStatus.Error)
                {
                    return ActionResponse.CreateErrorResponse("404", bareMetalPowerOff.Message + "- in Bare Metal System Info");
                }
            }
            // The OS lookup runs after the power-off. An unknown OsId therefore returns "os not
            // found" with the machine already stopped.
            var osinfo = await GetOperatingSystemAsync(sRequest, OsId);
            if (osinfo.Result == null)
            {
                return ActionResponse.CreateErrorResponse("404", "os not found");
            }
            integrationreq = new ExecuteService();
            Params = new Dictionary<string, object>();
            Params.Add("ilourl", ILO);
            // This call and the later mount and BIOS calls use SetOptions, while the system info
            // and eject calls use GetOptions.
            integrationreq.SetOptions = new SetApiOptions { Parameters = Params };
            integrationreq.ParentResult = new List<object>();
            integrationreq.ParentResult.Add(JsonSerializer.Serialize(Params));
            IloInf = await _integrationManager.ExecuteRequestByServiceCodeAsync(request, "redfish_getmountstatus", integrationreq);
            if (IloInf.Status == Unibase.Platform.Data.ResponseStatus.Error)
            {
                return ActionResponse.CreateErrorResponse("404", IloInf.Message + "- in Bare Metal ISO Mount Status");
            }
            var MountInf = JsonSerializer.Deserialize<Dictionary<string, object>>(IloInf.Result.ToString());
            // Inserted is compared as the text "True". Any other value, including "False", skips
            // the eject and goes straight to the mount.
            if (MountInf["Inserted"].ToString() == "True")
            {
                integrationreq = new ExecuteService();
                Params = new Dictionary<string, object>();
                Params.Add("ilourl", ILO);
                integrationreq.GetOptions = new GetApiOptions { Parameters = Params };
                integrationreq.ParentResult = new List<object>();
                integrationreq.ParentResult.Add(JsonSerializer.Serialize(Params));
                IloInf = await _integrationManager.ExecuteRequestByServiceCodeAsync(request, "redfish_hpejectmedia", integrationreq);
                if (IloInf.Status == Unibase.Platform.Data.ResponseStatus.Error)
                {
                    return ActionResponse.CreateErrorResponse("404", IloInf.Message + "- in Bare Metal Unmount Image");
                }
            }
            integrationreq = new ExecuteService();
            Params = new Dictionary<string, object>();
            Params.Add("ilourl", ILO);
            integrationreq.SetOptions = new SetApiOptions { Parameters = Params };
            integrationreq.ParentResult = new List<object>();
            integrationreq.ParentResult.Add(JsonSerializer.Serialize(Params));
            IDictionary<string, object> MountPost = new ExpandoObject();
            // The image field of the mount payload carries the OSFileName of the operating system
            // record found above.
            MountPost.Add("image", osinfo.Result.OSFileName);
            integrationreq.PayLoad = MountPost as ExpandoObject;
            IloInf = await _integrationManager.ExecuteRequestByServiceCodeAsync(request, "redfish_mountiso", integrationreq);
            if (IloInf.Status == Unibase.Platform.Data.ResponseStatus.Error)
            {
                return ActionResponse.CreateErrorResponse("404", IloInf.Message + "- in Bare Metal ISO Mount");
            }
            integrationreq = new ExecuteService();
            Params = new Dictionary<string, object>();
            Params.Add("ilourl", ILO);
            integrationreq.SetOptions = new SetApiOptions { Parameters = Params };
            integrationreq.ParentResult = new List<object>();
            integrationreq.ParentResult.Add(JsonSerializer.Serialize(Params));
            // Builds {"Boot": {"BootSourceOverrideEnabled": "Once", "BootSourceOverrideTarget":
            // "Cd"}}. Under the Redfish boot override fields, this makes only the next boot start
            // from the virtual CD.
            IDictionary<string, object> bootInf = new ExpandoObject();
            bootInf.Add("BootSourceOverrideEnabled", "Once");
            bootInf.Add("BootSourceOverrideTarget", "Cd");
            MountPost = new ExpandoObject();
            MountPost.Add("Boot", bootInf);
            integrationreq.PayLoad = MountPost as ExpandoObject;
            IloInf = await _integrationManager.ExecuteRequestByServiceCodeAsync(request, "redfish_updatebios", integrationreq);
            if (IloInf.Status == Unibase.Platform.Data.ResponseStatus.Error)
            {
                return ActionResponse.CreateErrorResponse("404", IloInf.Message + "- in Bare Metal Update BIOS");
            }
            // Starting the machine last means the one-time CD override set just above applies to
            // this boot.
            var bareMetalPowerOn = await BareMetalActionsAsync(request, MachineId, (int)MachineStatus.Start, false);
            if (bareMetalPowerOn.Status == Unibase.Platform.Data.ResponseStatus.Error)
            {
                return ActionResponse.CreateErrorResponse("404", bareMetalPowerOn.Message + "- in Bare Metal Stopping Action At Mount Iso Method");
            }
            return ActionResponse.CreateSuccessResponse("200", "ISO mounted Succesfully");
        }
        /// <summary>
        /// Resolves the contact's price code for the LOB, then requests the default price of the
        /// item under that price code, currency and tenure type. It returns the UnitPrice of the
        /// first row with a count of 1.
        /// </summary>
        public async Task<SelectResponse<decimal>> GetPriceByItemAndCurrencyAndTenureTypeAsync(SelectRequest sRequest, long ContactId, long ItemId, long CurrencyTypeId, long TenureTypeId, long LobId)
        {
            var priceCode = await _pricelistManager.GetPriceCodeByContactAsync(sRequest, ContactId, LobId);
            if (priceCode.Status == Unibase.Platform.Data.ResponseStatus.Error)
            {
                return SelectResponse<decimal>.CreateErrorResponse("404", "Price code not configured");
            }
            // Only an Error status from the price code lookup stops the method. A success with no
            // result falls through, and the price query then runs with price code 0.
            long pricecodeId = priceCode.Result == null ? 0 : priceCode.Result.PriceCodeId;
            var itemPrice = await WelviviaGetDefaultPriceDetailsAsync(sRequest, ItemId.ToString(), 0, pricecodeId, CurrencyTypeId, TenureTypeId);
            // An empty price list is treated like an error, so the index [0] below always has a
            // row to read.
            if (itemPrice.Status == Unibase.Platform.Data.ResponseStatus.Error || itemPrice.Result.Count == 0)
            {
                return SelectResponse<decimal>.CreateErrorResponse("404", "Price list not configured");
            }
            return SelectResponse<decimal>.CreateSuccessResponse("Success", itemPrice.Result[0].UnitPrice, 1);
        }
        /// <summary>
        /// Finds the LOB for a contact through tags by joining tag items to their tags and to the
        /// LOB whose tag group matches. A tag item matches when its refid is the contact id itself,
        /// or the orgid of the orgcontact row whose id equals the contact id. It returns the lobid
        /// of the first row, or 0 when no row comes back. With several matches, the row picked
        /// depends on the order the database returns.
        /// </summary>
        public async Task<long> GetLobByContactAsync(SelectRequest sRequest, long ContactId)
        {
            var spoc = new Select("bizgazecrm_orgcontacts").Columns("orgid").Where(Exp.Eq("orgcontactid", ContactId));//if contactid is spoc id
            var tagItem = new Select("unibasecmn_tagitems ti")
                .LeftOuterJoin("unibasecmn_tags t", Exp.EqColumns("ti.tagid", "t.tagid"))
                .LeftOuterJoin("bizgazecmn_lobs lob", Exp.EqColumns("t.taggroupid", "lob.taggroupid"))
                .Columns("lob.lobid")
                .Where(
                        Exp.Or(
                            Exp.Eq("ti.refid", ContactId, "spocid"), Exp.In("ti.refid", spoc)
                        )
                    );
            var tagItemd = await GetDataTableAsync(sRequest, tagItem, tagItem.GetParameters(SqlDialect.Default()));
            if (tagItemd != null && tagItemd.Rows.Count > 0) return Convert.ToInt64(tagItemd.Rows[0]["lobid"]);
            return 0;
        }

        /// <summary>
        /// Returns the wallet for the contact and wallet group, creating it first when none exists.
        /// Creation saves through the wallet create form rather than writing the table directly.
        /// The wallet is then read again, so the caller gets the stored record instead of the input
        /// values.
        /// </summary>
        public async Task<SelectResponse<Bizgaze.Transact.Wallets.Infos.Wallet>> GetOrCreateWalletByContactIdAndGroupIdAsync(SelectRequest sRequest, long ContactId, long WalletGroupId)
        {
            // If either id is 0, the method returns an error without querying or saving anything.
            if (ContactId == 0 || WalletGroupId == 0)
            {
                return SelectResponse<Bizgaze.Transact.Wallets.Infos.Wallet>.CreateErrorResponse("404", "Invalid Contact or WalletGroup Id");
            }
            var wallet = await GetWalletByContactIdAndGroupIdAsync(sRequest, ContactId, WalletGroupId);
            if (wallet.Result == null)
            {
                var aRequest = ActionRequest.FromRequest(sRequest);
                var walletform = await _formManager.GetFormAsync(sRequest, "Bizgaze_Transact_Wallet_App_Wallet_CreateForm");
                if (walletform.Status == Unibase.Platform.Data.ResponseStatus.Error)
                {
                    return SelectResponse<Bizgaze.Transact.Wallets.Infos.Wallet>.CreateErrorResponse("404", walletform.Message);
                }
                IDictionary<string, object> obj = new ExpandoObject();
                obj.Add("contactid", ContactId);
                // walletno is a fresh GUID string, so each created wallet gets a distinct number.
                // The new wallet starts with a walletvalue of 0.
                obj.Add("walletno", System.Guid.NewGuid().ToString());
                obj.Add("walletgroupid", WalletGroupId);
                obj.Add("walletvalue", 0);
                obj.Add("walletid", 0);
                obj.Add("wallettypeid", 5);
                var walletSave = await _formManager.SaveDynamicFormAsync(aRequest, walletform.Result.FormId, obj as ExpandoObject, null, 0, true);
                if (walletSave.Status == Unibase.Platform.Data.ResponseStatus.Error)
                {
                    return SelectResponse<Bizgaze.Transact.Wallets.Infos.Wallet>.CreateErrorResponse("404", walletSave.Message);
                }
                // If the re-read finds nothing, its response is returned as it is, with a null
                // Result.
                return await GetWalletByContactIdAndGroupIdAsync(sRequest, ContactId, WalletGroupId);
            }
            else
            {
                return wallet;
            }
        }

        /// <summary>
        /// Wraps the single payout in a one-item list so the wallet manager's batch save handles
        /// it. The response is whatever that batch call returns.
        /// </summary>
        public async Task<ActionResponse<Bizgaze.Transact.Wallets.Infos.WalletPayout>> SaveWalletPayoutAsync(ActionRequest aRequest, Bizgaze.Transact.Wallets.Requests.Wallet wReq, Bizgaze.Transact.Wallets.Requests.WalletPayout wPayout)
        {
            var wPayouts = new List<Bizgaze.Transact.Wallets.Requests.WalletPayout>();
            wPayouts.Add(wPayout);
            return await _walletManager.SaveWalletPayoutsAsync(aRequest, wReq, wPayouts);
        }

        /// <summary>
        /// Returns the tenure type row with its noofdays. An unknown id still yields success with
        /// an empty table and count 0, and a null table also gives count 0, so callers must check
        /// the rows themselves.
        /// </summary>
        public async Task<SelectResponse<DataTable>> GetTenureTypeByIdAsync(SelectRequest sRequest, long TenureTypeId)
        {
            var tenuretypeqry = new Select("bizgazewelvivia_tenuretypes").Columns("tenuretypeid,tenuretypename,noofdays")
                .Where(Exp.Eq("tenuretypeid", TenureTypeId));
            var dt = await GetDataTableAsync(sRequest, tenuretypeqry, tenuretypeqry.GetParameters(SqlDialect.Default()));

            return SelectResponse<DataTable>.CreateSuccessResponse("200", dt, dt == null ? 0 : dt.Rows.Count);
        }

        /// <summary>
        /// Lists every currency with its country name. The left join keeps currencies that have no
        /// matching country, which then show a null countryname. An empty result is reported as a
        /// 404 error rather than an empty success.
        /// </summary>
        [SelectMethod(ApiName = "Get Currency Types", AppName = "hireserver", Description = "To Get Currency Types", UniqueName = "bizgaze_welvivia_servers_getcurrencytypes", MethodName = "getcurrencytypes", ModuleName = "machines", PackageName = "welvivia")]
        public async Task<SelectResponse<object>> GetCurrencyTypesAsync(SelectRequest sRequest)
        {
            // All columns are written as one comma-separated string, passed to the builder as a
            // single array entry.
            var columns = new string[] { "c.currencyid,c.currencyname,c.currencyvalue,c.currencysymbol,c.countryid,con.countryname" };
            var query = new Select("unibase_currency c").LeftOuterJoin("bizgazecrm_countries con", Exp.EqColumns("con.countryid", "c.countryid")).Columns(columns);
            var data = JsonHelper.ToJson(await GetDataTableAsync(sRequest, query, query.GetParameters(SqlDialect.Default())));
            if (data.Count > 0)
            {
                return SelectResponse<object>.CreateSuccessResponse("200", data, data.Count);
            }
            return SelectResponse<object>.CreateErrorResponse("404", "Currencies info doesn't exists");

        }
        /// <summary>
        /// Changes a contact's wallet balance and records the movement as a payout request. The
        /// keys walletpayouttype, walletgroupid, orderamount, paymentdescription and contactid are
        /// read by indexer, so a missing one throws. redeemvalue is optional and stays 0 when
        /// absent.
        /// </summary>
        [ActionMethod(ApiName = "Update Wallet Amount", AppName = "hireserver", Description = "To update wallet amount", UniqueName = "bizgaze_welvivia_servers_updatewalletamount", MethodName = "updatewalletamount", ModuleName = "machines", PackageName = "welvivia")]
        public async Task<ActionResponse> UpdateWalletAmountAsync(ActionRequest request, ExpandoObject obj)
        {
            var sRequest = SelectRequest.FromRequest(request);
            IDictionary<string, object> inputParameters = obj;
            int walPayoutType = Convert.ToInt32(inputParameters["walletpayouttype"].ToString());
            long walletGroupId = Convert.ToInt64(inputParameters["walletgroupid"].ToString());
            decimal paymentAmt = Convert.ToDecimal(inputParameters["orderamount"].ToString());
            string description = inputParameters["paymentdescription"].ToString();
            decimal walAmt = 0;
            decimal redeemValue = 0;
            if (inputParameters.ContainsKey("redeemvalue")) { redeemValue = Convert.ToDecimal(inputParameters["redeemvalue"].ToString()); }
            long contactId = Convert.ToInt64(inputParameters["contactid"].ToString());
            // The contact must exist before the wallet is looked up. Its info is used only for
            // this check.
            var contactInfo = await _contactManager.GetContactAsync(sRequest, contactId);
            if (contactInfo.Result == null)
            {
                return ActionResponse.CreateErrorResponse("404", "Contact info doesn't exists");
            }
            // No wallet is created here, so a contact with no wallet in the group gets an error.
            var walletInfo = await GetWalletByContactIdAndGroupIdAsync(sRequest, contactId, walletGroupId);
            if (walletInfo.Result == null)
            {
                return ActionResponse.CreateErrorResponse("404", "Wallet info doesn't exists");
            }
            {
                decimal walletAmt = walletInfo.Result.WalletValue;
                // Credit adds the amount and every other payout type subtracts it. With a balance
                // of 100, a credit of 30 gives 130 and a debit of 30 gives 70. A debit of 150
                // gives -50, which is saved as it is.
                if (walPayoutType == (int)PaymentRequestType.Credit)
                {
                    walAmt = walletAmt + paymentAmt;
                }
                else
                {
                    walAmt = walletAmt - paymentAmt;
                }
                // Updates the existing wallet row by its WalletId and writes only walletvalue and
                // the versionguid read with the wallet.
                var entityOptions = new EntityOptions { IsIdentity = true, IsNewEntity = false, TableName = "bizgazetransact_wallets", PkColumn = "walletid", IsExcludeFromAudit = false, Id = walletInfo.Result.WalletId };
                var values = new Dictionary<string, object> {
                    { "walletvalue",walAmt},
                                {"versionguid",walletInfo.Result.VersionGuid}};
                // The balance is saved before the payout request. If the request save below fails,
                // the new balance stays in place and only an error is returned.
                var walletSVResult = await _repository.SaveAsync(request, entityOptions, values);
                if (walletSVResult.Status == Unibase.Platform.Data.ResponseStatus.Error)
                {
                    return ActionResponse.CreateErrorResponse("404", "Failed to update wallet amount" + walletSVResult.Message);
                }
                // WalletValue carries the balance read before this update, while PaymentAmount
                // holds the change itself. All three dates are set to the current UTC time.
                var walletReq = new Bizgaze.Transact.Wallets.Requests.WalletPayoutRequest()
                {
                    PayoutRequestId = 0,
                    ContactId = contactId,
                    WalletId = walletInfo.Result.WalletId,
                    RedeemValue = redeemValue,
                    WalletValue = walletAmt,
                    PayoutRequestDate = DateTime.UtcNow,
                    RequestType = (PaymentRequestType)walPayoutType,
                    CreditNoteDate = DateTime.UtcNow,
                    PaymentDate = DateTime.UtcNow,
                    PaymentAmount = paymentAmt,
                    Description = description,
                    IsSeriesForCredit = true,
                };
                var wPayReqRes = await _walletManager.SaveWalletPayoutRequestAsync(request, walletReq);
                if (wPayReqRes.Status == ResponseStatus.Error)
                {
                    return ActionResponse.CreateErrorResponse("404", "Wallet Payout Error:" + wPayReqRes.Message);
                }
                return ActionResponse.CreateSuccessResponse("200", "Wallet updation succesful");
            }
        }
        /// <summary>
        /// Enrolls the machine in the first backup job of its cluster. The cluster id serves as the
        /// location for both integration calls: the first reads the jobs and the second updates the
        /// chosen job's vmid list.
        /// </summary>
        [ActionMethod(ApiName = "create machine backups", AppName = "hireserver", Description = "To Backup Machines", UniqueName = "bizgaze_welvivia_servers_backupmachines", MethodName = "createmachinebackup", ModuleName = "machines", PackageName = "welvivia", ParamName1 = "machineid")]
        public async Task<ActionResponse> CreateMachineBackup(ActionRequest request, long MachineId)
        {
            var sRequest = SelectRequest.FromRequest(request);
            var machineInfo = await GetMachineByMachineIdAsync(sRequest,MachineId);
            if(machineInfo.Result==null)
            {
                return ActionResponse.CreateErrorResponse("404", "Machine info does not exists");
            }
            var clusterInfo = await GetClusterByMachineIdAsync(SelectRequest.FromRequest(request),MachineId);
            // Both the response and its Result are null-checked before the cluster id is used.
            if(clusterInfo==null || clusterInfo.Result==null)
            {
                return ActionResponse.CreateErrorResponse("404", "No cluster selected in server of current machine");
            }
            var integrationreq = new ExecuteService();
            var Params = new Dictionary<string, object>();
            Params.Add("location", clusterInfo.Result.ClusterId.ToString());
            integrationreq.GetOptions = new GetApiOptions { Parameters = Params };
            integrationreq.ParentResult = new List<object>();
            integrationreq.ParentResult.Add(JsonSerializer.Serialize(Params));
            var backupJobInf = await _integrationManager.ExecuteRequestByServiceCodeAsync(request, "proxmoxdc_getbackupjobs", integrationreq);
            if (backupJobInf.Status == Unibase.Platform.Data.ResponseStatus.Error)
            {
                return ActionResponse.CreateErrorResponse("404",backupJobInf.Message+"- in Create Machine Backups");
            }
            var backupJob = JsonSerializer.Deserialize<Dictionary<string, object>>(backupJobInf.Result.ToString());
            // The job list is the data array inside the result object. If the data key is missing,
            // the code throws.
            var backupJobList = JsonSerializer.Deserialize<List<Dictionary<string, object>>>(backupJob["data"].ToString());
            if (backupJobList.Count == 0)
            {
                return ActionResponse.CreateErrorResponse("404", "No backup jobs found- in Create Machine Backups");
            }
            Params = new Dictionary<string, object>();
            Params.Add("location", clusterInfo.Result.ClusterId.ToString());
            // Only the first job returned is used, and any other jobs are left unchanged.
            Params.Add("id", backupJobList[0]["id"].ToString());
            integrationreq = new ExecuteService();
            integrationreq.SetOptions = new SetApiOptions { Parameters = Params };
            integrationreq.ParentResult = new List<object>();
            integrationreq.ParentResult.Add(JsonSerializer.Serialize(Params));
            IDictionary<string, object> BackupJobActionPost = new ExpandoObject();
            // Puts this machine's VMID in front of the job's existing vmid list. For example, VMID
            // 105 with a job vmid of "101,102" sends "105,101,102".
            BackupJobActionPost.Add("vmid", machineInfo.Result.VMID.ToString()+","+backupJobList[0]["vmid"].ToString());
            integrationreq.PayLoad = BackupJobActionPost as ExpandoObject;
            var BackupJobInfActionInf = await _integrationManager.ExecuteRequestByServiceCodeAsync(request, "proxmoxdc_updatebackupjob", integrationreq);
            if (BackupJobInfActionInf.Status == Unibase.Platform.Data.ResponseStatus.Error)
            {
                return ActionResponse.CreateErrorResponse("404", BackupJobInfActionInf.Message + "- in update machine backup jobs");
            }
            return ActionResponse.CreateSuccessResponse("200", "Machine Backup Enrolled successfully");  
        }
    }
}
