/*
 * Saves an organization's billing details inside one database transaction. It first validates the
 * request and loads the organization. For organization type 1 it then updates the existing contact
 * person, or creates one with a user, contact, org-contact and GSTIN row. After that it upserts
 * the address, phone number, default address, LobId tags, manager row and currency, and adds a
 * follower for first-time billing. The values gstInDetailId, contactAddressId and Obj.LobId are
 * carried from one block to the next, so the order of the blocks matters. A failed step inside the
 * transaction rolls back when reqTran.StartedLocal is true and returns an error response with code
 * "404".
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Unibase.Data.Expressions;
using Unibase.Data.Sql;
using Unibase.Dependency;
using Unibase.Platform.Data;
using Unibase.Platform.DataSources.Attributes;
using Unibase.Platform.Managers;
using Unibase.Platform.Membership.Managers;
using Unibase.Platform.Membership.Requests;
using Unibase.Platform.Series.Requests;
using Welvivia.Requests;
using Unibase.Platform.Apps.Infos;
using Bizgaze.CRM.Contacts.Infos;
using Microsoft.Extensions.Configuration;
using System.Collections;
using Bizgaze.CRM.Enums;
using Bizgaze.CRM.Leads.Enums;
using Bizgaze.CRM.Contacts.Managers;

namespace Welvivia.Managers
{
    internal partial class WelviviaManager : BaseManager, IWelviviaManager
    {
        #region Public Methods
        #region Machines
        /// <summary>
        /// Returns a success response only after the writes for the organization in
        /// Obj.OrganizationId have succeeded. Obj is changed along the way: when Obj.LobId arrives
        /// as zero, it is replaced by the value read back after the default tag is saved.
        /// </summary>
        [ActionMethod(
            ApiName = "Save Billing Info",
            AppName = "hireserver",
            Description = "To save billing info",
            UniqueName = "bizgaze_welvivia_servers_savebillinginfo",
            MethodName = "savebillinginfo",
            ModuleName = "machines",
            PackageName = "welvivia")]
        public async Task<ActionResponse> SaveBillingInfoAsync(ActionRequest aRequest, BillingAddress Obj)
        {
            // This key finds the installed customers app. Its InstalledAppId chooses the contact
            // series and the stage, and is stored as the installedappid of a new contact. Only the
            // new-contact branch uses it.
            string appUniqueId = "Bizgaze_Platform_Crm_Customers_App_Customers";
            var options = new EntityOptions();
            // Stays 0 unless the caller says billing info exists (then it is Obj.GstIndetailId) or
            // the new-contact branch inserts a GSTIN detail row. In every case it is written to
            // the address row.
            long gstInDetailId = 0;
            // Set from the first existing address, or from the "_Id" that the address save
            // returns. The contact's default address, the manager lookup and the manager row all
            // use this value later.
            long contactAddressId = 0;

            // Each repository save below gets a freshly built dictionary, so one insert never
            // carries another step's columns.
            Dictionary<string, object> parameters = new Dictionary<string, object>();

            // These checks run before any transaction or database call, so an early return here
            // has nothing to roll back.
            if (Obj.OrganizationId == 0)
            {
                return ActionResponse.CreateErrorResponse("404", "Organization id shouldn't be zero");
            }
            // ContactId is required only for type 1 when billing info already exists. For example,
            // type 1 with BillingInfoExists false and ContactId 0 passes this check and takes the
            // new-contact branch below, while the same input with BillingInfoExists true is
            // rejected.
            if (Obj.ContactId == 0 && Obj.OrganizationType == 1 && Obj.BillingInfoExists == true)
                {
                return ActionResponse.CreateErrorResponse("404", "Contact id shouldn't be zero");
                }

            // A zero LobId is accepted for first-time billing because the tag block further down
            // fills Obj.LobId in. For repeat billing no tag is assigned, so the caller must supply
            // it.
            if (Obj.BillingInfoExists == true && Obj.LobId == 0)
            {
                return ActionResponse.CreateErrorResponse("404", "LOB id shouldn't be zero");
            }

            if (Obj.CurrencyId == 0)
                        {
                return ActionResponse.CreateErrorResponse("404", "Currency Id shouldn't be zero");
                            }
            // Either a city id or a city name must be present. CityId 0 with a non-empty CityName
            // passes.
            if (Obj.CityId == 0 && string.IsNullOrEmpty(Obj.CityName))
                    {
                return ActionResponse.CreateErrorResponse("404", "City name can't be empty");
            }

            // Reads and lookups use sRequest, which is built from aRequest. Writes go through
            // aRequest, the object on which the transaction is begun and rolled back or committed.
            var sRequest = SelectRequest.FromRequest(aRequest);

            // The organization must exist before anything is written. A null result ends the call
            // with the "Invalid contact" message, outside any transaction.
            var organizationInfo = await _organizationManager.GetOrganizationByIdAsync(sRequest, Obj.OrganizationId);
            if (organizationInfo.Result == null)
            {
                return ActionResponse.CreateErrorResponse("404", "Invalid contact");
            }

            // For repeat billing, the caller's GSTIN detail id is carried into the address row.
            // For first-time billing it stays 0 unless the new-contact branch inserts a GSTIN row.
            if (Obj.BillingInfoExists == true)
            {
                gstInDetailId = Obj.GstIndetailId;
            }
            ActionResponse response;
            DataTable dt;
            // All writes below share the transaction begun here. Each failure path rolls back only
            // when reqTran.StartedLocal is true, and the same flag guards the final commit. The
            // using block disposes reqTran on every return path, including the early error
            // returns.
            using (var reqTran = await aRequest.BeginTransactionAsync())
            {
                // Only organization type 1 touches contact-person and GSTIN data. Other types go
                // straight to the name, address, tag, manager and currency steps.
                if (Obj.OrganizationType == 1)
                {
                    // A non-zero ContactId takes the update-only path: names and the tax number
                    // are updated, and no rows are inserted.
                    if (Obj.ContactId != 0)
                    {
                        // The contact name is written to both the user row and the contact row
                        // with the same id, so the two stay in step. An empty ContactName leaves
                        // both unchanged.
                        if (!string.IsNullOrEmpty(Obj.ContactName))
                        {

                            var userUpdate = new Update("unibasecmn_users")
                                   .Value("username", Obj.ContactName)
                                 .Where(
                                     Exp.Eq("userid", Obj.ContactId)
                                     );

                            var resUpdate = await _repository.ExecuteAsync(aRequest, userUpdate);
                            if (resUpdate.Status == ResponseStatus.Failure)
                            {
                                if (reqTran.StartedLocal)
                                {
                                    await aRequest.RollbackTransactionAsync();
                                }
                                return ActionResponse.CreateErrorResponse("404", resUpdate.Message);
                            }

                            var contactUpdate = new Update("bizgazecrm_contacts")
                                           .Value("contactname", Obj.ContactName)
                                         .Where(
                                             Exp.Eq("contactid", Obj.ContactId)
                                             );

                            var resContactUpdate = await _repository.ExecuteAsync(aRequest, contactUpdate);
                            if (resContactUpdate.Status == ResponseStatus.Failure)
                            {
                                if (reqTran.StartedLocal)
                                {
                                    await aRequest.RollbackTransactionAsync();
                                }
                                return ActionResponse.CreateErrorResponse("404", resContactUpdate.Message);
                            }
                        }
                        // The GSTIN row is matched on contactid = OrganizationId, not ContactId,
                        // so the tax number is kept against the organization. An empty TaxNo skips
                        // the update entirely.
                        if (!string.IsNullOrEmpty(Obj.TaxNo))
                        {
                            var gstinUpdate = new Update("bizgazecrm_gstindetails")
                                   .Value("gstinno", Obj.TaxNo)
                                 .Where(
                                     Exp.Eq("contactid", Obj.OrganizationId)
                                     );

                            var resUpdate = await _repository.ExecuteAsync(aRequest, gstinUpdate);
                            if (resUpdate.Status == ResponseStatus.Failure)
                            {
                                if (reqTran.StartedLocal)
                                {
                                    await aRequest.RollbackTransactionAsync();
                                }
                                return ActionResponse.CreateErrorResponse("404", resUpdate.Message);
                            }

                        }
                    }
                    else
                    {
                        // New-contact path. The customers app must be installed because its
                        // InstalledAppId selects the contact series here and the stage further
                        // down.
                        var appInfo = await _appManager.GetInstalledAppAsync(sRequest, appUniqueId);
                        if (appInfo.Result == null)
                        {
                            if (reqTran.StartedLocal)
                            {
                                await aRequest.RollbackTransactionAsync();
                            }
                            return ActionResponse.CreateErrorResponse("404", "Customers app info doesn't exists");
                        }

                        //To generate contact code
                        //Get contact series id
                        var seriesQuery = new Select("bizgazecrm_contactseriessettings")
                          .Columns("contactseriesid")
                          .Where("appinstalledappid", appInfo.Result.InstalledAppId)
                          .OrderBy("createddate", false);
                        // The query is not limited to one row. Only the first row returned, in the
                        // order set on createddate, supplies the series id, and an empty result
                        // means no series is configured.
                        dt = await GetDataTableAsync(sRequest, seriesQuery, seriesQuery.GetParameters(SqlDialect.Default()));

                        if (dt == null || dt.Rows.Count == 0)
                        {
                            if (reqTran.StartedLocal)
                            {
                                await aRequest.RollbackTransactionAsync();
                            }
                            return ActionResponse.CreateErrorResponse("404", "Series is not configured.");
                        }
                        long seriesId = Convert.ToInt64(dt.Rows[0]["contactseriesid"]);

                        // Queues a series code for column cin of unibasecmn_users. The returned
                        // SeriesCode becomes both the user's Cin and the contact's cin, so the two
                        // carry the same code.
                        var serialRequest = new GenerateSeries
                        {
                            SeriesId = seriesId,
                            TransactionDate = DateTime.UtcNow,
                            TableName = "unibasecmn_users",
                            SeriesColumnName = "cin"
                        };

                        var addSeriesResponse = await _seriesManager.AddSeriesCodeGenerationToQueueAsync(aRequest, serialRequest);
                        if (addSeriesResponse.Result == null)
                        {
                            if (reqTran.StartedLocal)
                            {
                                await aRequest.RollbackTransactionAsync();
                            }
                            return ActionResponse.CreateErrorResponse("404", "Error in generation of series code");
                        }

                        User userInfo = new User();
                        userInfo.UserName = Obj.ContactName;
                        userInfo.PhoneNumber = Obj.PhoneNumber;
                        // UnibaseId is a new GUID with its hyphens removed. The default
                        // 36-character form contains four hyphens, so the stored value is 32 hex
                        // characters.
                        var unibaseId = Guid.NewGuid().ToString();
                        unibaseId = unibaseId.Replace("-", "");
                        userInfo.UnibaseId = unibaseId;
                        userInfo.DefaultTenantId = aRequest.Identity.TenantId;
                        // The user is saved with UserId 0. The id read back from
                        // userResponse.Result.UserId then keys both the contact row and the
                        // org-contact row below.
                        userInfo.UserId = 0;
                        userInfo.Cin = addSeriesResponse.Result.SeriesCode;
                        userInfo.IsRestrictedUser = true;
                        var userResponse = await DependencyConfig.Resolve<IMembershipManager>().SaveUserAsync(aRequest, userInfo);
                        if (userResponse.Status == ResponseStatus.Failure)
                        {
                            if (reqTran.StartedLocal)
                            {
                                await aRequest.RollbackTransactionAsync();
                            }
                            return ActionResponse.CreateErrorResponse("404", userResponse.Message);
                        }

                        // IsIdentity is false and Id is the new user's id, so the contact row
                        // takes that id as its key. The same value is also written to its userid
                        // column.
                        options = new EntityOptions
                        {
                            IsIdentity = false,
                            IsNewEntity = true,
                            TableName = "bizgazecrm_contacts",
                            PkColumn = "contactid",
                            IsExcludeFromAudit = false,
                            Id = userResponse.Result.UserId
                        };

                        // The stage is the customers-app stage whose status matches the name of
                        // LeadStatus.New. Without such a stage, no contact row is saved.
                        var customerStage = await _stageManager.GetStageByStageStatusAsync(sRequest, appInfo.Result.InstalledAppId, LeadStatus.New.ToString());
                        if (customerStage.Result == null)
                        {
                            if (reqTran.StartedLocal)
                            {
                                await sRequest.RollbackTransactionAsync();
                            }
                            return ActionResponse.CreateErrorResponse("404", "Customer stage doesn't found");
                        }

                        parameters = new Dictionary<string, object>();
                        parameters.Add("contactname", Obj.ContactName);
                        parameters.Add("cin", addSeriesResponse.Result.SeriesCode);
                        parameters.Add("installedappid", appInfo.Result.InstalledAppId);
                        parameters.Add("userid", userResponse.Result.UserId);
                        parameters.Add("stageid", customerStage.Result.StageId);

                        // This dictionary holds only the contact's columns. The key comes from
                        // options.Id, which is the new user's id.
                        response = await _repository.SaveAsync(aRequest, options, parameters);
                        if (response.Status == ResponseStatus.Failure)
                        {
                            if (reqTran.StartedLocal)
                            {
                                await aRequest.RollbackTransactionAsync();
                            }
                            return ActionResponse.CreateErrorResponse("404", response.Message);
                        }

                        // appInfo now refers to the phonebook app. From here on, its
                        // InstalledAppId is the installedappid stored on the org-contact row, not
                        // the customers app's id.
                        appInfo = await _appManager.GetInstalledAppAsync(sRequest, "Bizgaze_Platform_CRM_PhoneBook_App_PhoneBook");

                        if (appInfo.Result == null)
                        {
                            if (reqTran.StartedLocal)
                            {
                                await aRequest.RollbackTransactionAsync();
                            }
                            return ActionResponse.CreateErrorResponse("404", "Phonebook app info doesn't exists");
                        }
                        long designationId = 0;
                        // designationId stays 0 when no designation has an appliedtypeid in this
                        // list. Otherwise it takes the single designationid returned by the
                        // ordered Top(1) query.
                        var listDesig = new List<int>() { 2, 3};

                        var phonebookDesigQuery = new Select("bizgazecrm_designations")
                          .Columns("designationid")
                          .Where(Exp.In("appliedtypeid", listDesig))
                          .OrderBy("designationid", true)
                          .Top(1);

                        dt = await GetDataTableAsync(sRequest, phonebookDesigQuery, phonebookDesigQuery.GetParameters(SqlDialect.Default()));

                        if (dt != null && dt.Rows.Count > 0)
                        {
                          designationId = Convert.ToInt64(dt.Rows[0]["designationid"].ToString());
                        }

                        // Looks up the phonebook app again, this time checking Status instead of a
                        // null Result. Its InstalledAppId selects the first stage for
                        // CrmApp.OrganizationContact, and a failed lookup aborts the call.
                        var phoneBookAppInfo = await _appManager.GetInstalledAppAsync(sRequest, "Bizgaze_Platform_CRM_PhoneBook_App_PhoneBook");
                        if (phoneBookAppInfo.Status == ResponseStatus.Failure)
                        {
                            if (reqTran.StartedLocal)
                            {
                                await aRequest.RollbackTransactionAsync();
                            }
                            return ActionResponse.CreateErrorResponse("404", phoneBookAppInfo.Message);
                        }
                        var stageInfo = await _stageManager.GetFirstStageAsync(sRequest, phoneBookAppInfo.Result.InstalledAppId, (int)CrmApp.OrganizationContact);
                        if (stageInfo.Status == ResponseStatus.Failure)
                        {
                            if (reqTran.StartedLocal)
                            {
                                await aRequest.RollbackTransactionAsync();
                            }
                            return ActionResponse.CreateErrorResponse("404", stageInfo.Message);
                        }
                        // The org-contact row is also keyed by the new user's id, so the user,
                        // contact and org-contact rows share one id. It is stored for the
                        // organization with status Approved and the caller's tenant.
                        options = new EntityOptions
                        {
                            IsIdentity = false,
                            IsNewEntity = true,
                            TableName = "bizgazecrm_orgcontacts",
                            PkColumn = "orgcontactid",
                            IsExcludeFromAudit = false,
                            Id = userResponse.Result.UserId
                        };

                        parameters = new Dictionary<string, object>();
                        parameters.Add("orgid", Obj.OrganizationId);
                        parameters.Add("designationid", designationId);
                        parameters.Add("installedappid", appInfo.Result.InstalledAppId);
                        parameters.Add("statusid", (int)ContactStatus.Approved);
                        parameters.Add("tenantid", aRequest.Identity.TenantId);
                        var resp = await _repository.SaveAsync(aRequest, options, parameters);
                        if (resp.Status == ResponseStatus.Failure)
                        {
                            if (reqTran.StartedLocal)
                            {
                                await aRequest.RollbackTransactionAsync();
                            }
                            return ActionResponse.CreateErrorResponse("404", resp.Message);
                        }
                        // The repository returns the saved row as a dictionary whose "_Id" entry
                        // holds the key. It is turned into a string before Convert.ToInt64, and
                        // the result is kept as orgContactId.
                        var savedRow = resp.Result as IDictionary<string, object>;
                        long orgContactId = Convert.ToInt64(savedRow["_Id"].ToString());
                        //Insert into gstindetails table
                        options = new EntityOptions
                        {
                            IsIdentity = true,
                            IsNewEntity = true,
                            TableName = "bizgazecrm_gstindetails",
                            PkColumn = "gstindetailid",
                            IsExcludeFromAudit = false,
                            Id = 0
                        };

                        // The GSTIN detail row uses an identity key (IsIdentity true, Id 0) and
                        // belongs to the organization. Its new "_Id" becomes gstInDetailId for the
                        // address row, and both validity dates are set to the current UTC time.
                        parameters = new Dictionary<string, object>();
                        parameters.Add("contactid", Obj.OrganizationId);
                        parameters.Add("gstinno", Obj.TaxNo);
                        parameters.Add("gstvalidfromdate", DateTime.UtcNow);
                        parameters.Add("gstvalidtodate", DateTime.UtcNow);
                        resp = await _repository.SaveAsync(aRequest, options, parameters);
                        if (resp.Status == ResponseStatus.Failure)
                        {
                            if (reqTran.StartedLocal)
                            {
                                await aRequest.RollbackTransactionAsync();
                            }
                            return ActionResponse.CreateErrorResponse("404", resp.Message);
                        }
                        savedRow = resp.Result as IDictionary<string, object>;
                        gstInDetailId = Convert.ToInt64(savedRow["_Id"].ToString());

                        // Marks the organization as OrganizationType.Customer and makes the
                        // org-contact row just created its default contact, linking the
                        // organization to its new contact person.
                        var parms = new Dictionary<string, object>();
                        parms.Add("organizationtypeid", (int)OrganizationType.Customer);
                        parms.Add("defaultorgcontactid", orgContactId);
                        var organizationUpdate = new Update("bizgazecrm_organizations")
                            .Values(parms)
                            .Where(
                                Exp.Eq("organizationid", Obj.OrganizationId)
                                );
                        var orgResp = await _repository.ExecuteAsync(aRequest, organizationUpdate);
                        if (orgResp.Status == ResponseStatus.Failure)
                        {
                            if (reqTran.StartedLocal)
                            {
                                await aRequest.RollbackTransactionAsync();
                            }
                            return ActionResponse.CreateErrorResponse("404", orgResp.Message);
                        }
                    }

                }

                // Runs for every organization type. A non-empty OrganizationName renames both the
                // user row and the contact row whose id equals OrganizationId.
                if (!string.IsNullOrEmpty(Obj.OrganizationName))
                {
                    var userUpdate = new Update("unibasecmn_users")
                               .Value("username", Obj.OrganizationName)
                             .Where(
                                 Exp.Eq("userid", Obj.OrganizationId)
                                 );

                    var resUpdate = await _repository.ExecuteAsync(aRequest, userUpdate);
                    if (resUpdate.Status == ResponseStatus.Failure)
                    {
                        if (reqTran.StartedLocal)
                        {
                            await aRequest.RollbackTransactionAsync();
                        }
                        return ActionResponse.CreateErrorResponse("404", resUpdate.Message);
                    }


                    var contactUpdate = new Update("bizgazecrm_contacts")
                                   .Value("contactname", Obj.OrganizationName)
                                 .Where(
                                     Exp.Eq("contactid", Obj.OrganizationId)
                                     );

                    var resContactUpdate = await _repository.ExecuteAsync(aRequest, contactUpdate);
                    if (resContactUpdate.Status == ResponseStatus.Failure)
                    {
                        if (reqTran.StartedLocal)
                        {
                            await aRequest.RollbackTransactionAsync();
                        }
                        return ActionResponse.CreateErrorResponse("404", resContactUpdate.Message);
                    }

                }

                //save or update contact address
                var addressInfo = await _addressManager.GetAddressesByContactIdAsync(sRequest, Obj.OrganizationId);
                // Only the first address returned is reused. When several exist, index 0 is
                // updated and the others are left as they are.
                if (addressInfo.Result.Count > 0)
                {
                    contactAddressId = addressInfo.Result[0].ContactAddressId;
                }

                // One options object covers both cases. With no address, IsNewEntity is true and
                // Id is 0, so a row is inserted. With an address whose ContactAddressId is 55, the
                // row with key 55 is updated instead.
                options = new EntityOptions
                {
                    IsIdentity = true,
                    IsNewEntity = addressInfo.Result.Count == 0,
                    TableName = "bizgazecrm_contactaddress",
                    PkColumn = "contactaddressid",
                    IsExcludeFromAudit = false,
                    Id = addressInfo.Result.Count == 0 ? 0 : addressInfo.Result[0].ContactAddressId
                };

                parameters = new Dictionary<string, object>();
                parameters.Add("contactid", Obj.OrganizationId);
                parameters.Add("zipcode", Obj.ZipCode);
                parameters.Add("cityid", Obj.CityId);
                parameters.Add("addressline1", Obj.AddressLine1);
                // gstindetailid is 0 unless an id came from the request or from the GSTIN insert
                // above. addressname is stored as an empty string.
                parameters.Add("gstindetailid", gstInDetailId);
                parameters.Add("addressname", "");

                var res = await _repository.SaveAsync(aRequest, options, parameters);
                if (res.Status == ResponseStatus.Failure)
                {
                    if (reqTran.StartedLocal)
                    {
                        await aRequest.RollbackTransactionAsync();
                    }
                    return ActionResponse.CreateErrorResponse("404", res.Message);
                }

                // When the save result contains "_Id", that value replaces contactAddressId, which
                // is how a freshly inserted address's key becomes known. Otherwise the id taken
                // from the existing address stays.
                var d = res.Result as IDictionary<string, object>;
                if (d.ContainsKey("_Id"))
                {
                    contactAddressId = Convert.ToInt64(d["_Id"].ToString());
                }

                // Updates the phone number on the contact-number rows matched by contactid =
                // OrganizationId. When no such row exists, nothing is inserted, and an empty
                // PhoneNumber skips the step.
                if (!string.IsNullOrEmpty(Obj.PhoneNumber))
                {
                    var numberUpdate = new Update("bizgazecrm_contactnumbers")
                               .Value("phonenumber", Obj.PhoneNumber)
                             .Where(
                                 Exp.Eq("contactid", Obj.OrganizationId)
                                 );

                    var resPhoneUpdate = await _repository.ExecuteAsync(aRequest, numberUpdate);
                    if (resPhoneUpdate.Status == ResponseStatus.Failure)
                    {
                        if (reqTran.StartedLocal)
                        {
                            await aRequest.RollbackTransactionAsync();
                        }
                        return ActionResponse.CreateErrorResponse("404", "Failed to update default phonenumber of contact");
                    }
                }

                // Points the organization's contact row at the address just saved. This runs even
                // when the address already existed, so the default address always matches
                // contactAddressId.
                var defaultAddressUpdate = new Update("bizgazecrm_contacts")
                           .Value("defaultaddressid", contactAddressId)
                         .Where(
                             Exp.Eq("contactid", Obj.OrganizationId)
                             );
                var resContUpdate = await _repository.ExecuteAsync(aRequest, defaultAddressUpdate);
                if (resContUpdate.Status == ResponseStatus.Failure)
                {
                    if (reqTran.StartedLocal)
                    {
                        await aRequest.RollbackTransactionAsync();
                    }
                    return ActionResponse.CreateErrorResponse("404", "Failed to update default address of contact");
                }
                // With LobId 0, the organization gets a default tag. The query returns one tag
                // from the group and category named in its Where clause, chosen by the tagid
                // ordering with Top(1). No match aborts the whole call.
                if (Obj.LobId == 0)
                {
                    //Assign default tag
                    var tagQuery = new Select("unibasecmn_tags")
                   .Columns("unibasecmn_tags.tagid", "unibasecmn_tags.taggroupid")
                   .InnerJoin("unibasecmn_tagcategories", Exp.EqColumns("unibasecmn_tags.tagcategoryid", "unibasecmn_tagcategories.tagcategoryid"))
                   .LeftOuterJoin("unibasecmn_tags roottag", Exp.EqColumns("unibasecmn_tags.parentrootid", "roottag.tagid"))
                   .LeftOuterJoin("unibasecmn_tags parent", Exp.EqColumns("unibasecmn_tags.parentid", "parent.tagid"))
                   .LeftOuterJoin("unibasecmn_taggroups", Exp.EqColumns("unibasecmn_tags.taggroupid", "unibasecmn_taggroups.taggroupid"))
                   .Where(Exp.And(Exp.Eq("unibasecmn_taggroups.groupname", "HireServer"), Exp.Eq("unibasecmn_tagcategories.categoryname", "Organizations")))
                   .OrderBy("unibasecmn_tags.tagid", false)
                   .Top(1);

                    dt = await GetDataTableAsync(sRequest, tagQuery, tagQuery.GetParameters(SqlDialect.Default()));
                    if (dt == null || dt.Rows.Count == 0)
                    {
                        if (reqTran.StartedLocal)
                        {
                            await aRequest.RollbackTransactionAsync();
                        }
                        return ActionResponse.CreateErrorResponse("404", "Tags not available for the category & group");
                    }

                    options = new EntityOptions
                    {
                        IsIdentity = true,
                        IsNewEntity = true,
                        TableName = "unibasecmn_tagitems",
                        PkColumn = "tagitemid",
                        IsExcludeFromAudit = false,
                        Id = 0
                    };

                    // The tag item links the organization, stored as refid, to the chosen tag for
                    // the current tenant.
                    parameters = new Dictionary<string, object>();
                    parameters.Add("refid", Obj.OrganizationId);
                    parameters.Add("tagid", Convert.ToInt64(dt.Rows[0]["tagid"].ToString()));
                    parameters.Add("tenantid", sRequest.Identity.TenantId);

                    response = await _repository.SaveAsync(aRequest, options, parameters);
                    if (response.Status == ResponseStatus.Failure)
                    {
                        if (reqTran.StartedLocal)
                        {
                            await aRequest.RollbackTransactionAsync();
                        }
                        return ActionResponse.CreateErrorResponse("404", response.Message);
                    }
                    // Obj.LobId is read only after the tag item has been saved in this
                    // transaction. The new value is what the manager lookup and the manager row
                    // use below.
                    Obj.LobId = await GetLobByContactAsync(sRequest, Obj.OrganizationId);
                    options = new EntityOptions
                    {
                        IsIdentity = true,
                        IsNewEntity = true,
                        TableName = "unibasecmn_groupwisetags",
                        PkColumn = "groupwisetagid",
                        IsExcludeFromAudit = false,
                        Id = 0
                    };

                    // A group-wise tag row links the organization to the tag group of the same
                    // chosen tag, reusing the row returned by the tag query.
                    parameters = new Dictionary<string, object>();
                    parameters.Add("refid", Obj.OrganizationId);
                    parameters.Add("taggroupid", Convert.ToInt64(dt.Rows[0]["taggroupid"].ToString()));
                    parameters.Add("tenantid", sRequest.Identity.TenantId);

                    response = await _repository.SaveAsync(aRequest, options, parameters);
                    if (response.Status == ResponseStatus.Failure)
                    {
                        if (reqTran.StartedLocal)
                        {
                            await aRequest.RollbackTransactionAsync();
                        }
                        return ActionResponse.CreateErrorResponse("404", response.Message);
                    }
                }

                //Map to default employee
                var employeeInfo = await _contactManager.GetEmployeeByNameAsync(sRequest, "Hire Server Employee");
                // The employee is looked up by a fixed name. Its EmployeeId is required for the
                // manager row, so a missing employee aborts the call.
                if (employeeInfo.Result == null)
                {
                    if (reqTran.StartedLocal)
                    {
                        await aRequest.RollbackTransactionAsync();
                    }
                    return ActionResponse.CreateErrorResponse("404", "Employee info doesn't exists");
                }
                // The manager row is found by LobId and address id. As with the address, a null
                // result inserts a new row with Id 0, and an existing result updates the row with
                // its ManagerId.
                var managerInfo = await _contactManager.GetManagerAsync(sRequest, Obj.LobId, contactAddressId);

                options = new EntityOptions
                {
                    IsIdentity = true,
                    IsNewEntity = managerInfo.Result == null,
                    TableName = "bizgazecrm_managers",
                    PkColumn = "managerid",
                    IsExcludeFromAudit = false,
                    Id = managerInfo.Result != null ? managerInfo.Result.ManagerId : 0
                };

                parameters = new Dictionary<string, object>();
                parameters.Add("employeeid", employeeInfo.Result.EmployeeId);
                parameters.Add("contactaddressid", contactAddressId);
                parameters.Add("lobid", Obj.LobId);

                response = await _repository.SaveAsync(aRequest, options, parameters);
                if (response.Status == ResponseStatus.Failure)
                {
                    if (reqTran.StartedLocal)
                    {
                        await aRequest.RollbackTransactionAsync();
                    }
                    return ActionResponse.CreateErrorResponse("404", response.Message);
                }

                parameters.Add("currencyid", Obj.CurrencyId);
                // The currency is checked only after the manager row has been saved. A CurrencyId
                // with no matching row therefore rolls that save back, when the rollback flag is
                // set.
                var currencyInfoResponse = await GetCurrencyByIdAsync(sRequest, Obj.CurrencyId);
                if (currencyInfoResponse.Result == null || currencyInfoResponse.Result.Rows.Count == 0)
                {
                    if (reqTran.StartedLocal)
                    {
                        await aRequest.RollbackTransactionAsync();
                    }
                    return ActionResponse.CreateErrorResponse("404", "No currency found for given currency id");
                }

                // usercurrencyid stays 0 when the organization has no user-currency row, which
                // leads to an insert. For example, an existing row 12 is updated in place with the
                // new currencyid.
                var currencyIdInfoResponse = await GetCurrencyInfoAsync(sRequest, Obj.OrganizationId);
                long usercurrencyId = 0;
                if (currencyIdInfoResponse.Result != null && currencyIdInfoResponse.Result.Rows.Count > 0)
                {
                    usercurrencyId = Convert.ToInt64(currencyIdInfoResponse.Result.Rows[0]["usercurrencyid"].ToString());
                }

                options = new EntityOptions
                {
                    IsIdentity = true,
                    IsNewEntity = usercurrencyId == 0,
                    TableName = "bizgazewelvivia_usercurrencies",
                    PkColumn = "usercurrencyid",
                    IsExcludeFromAudit = false,
                    Id = usercurrencyId
                };

                // userid holds the OrganizationId, so the currency is kept per organization.
                parameters = new Dictionary<string, object>();
                parameters.Add("userid", Obj.OrganizationId);
                parameters.Add("currencyid", Obj.CurrencyId);

                response = await _repository.SaveAsync(aRequest, options, parameters);
                if (response.Status == ResponseStatus.Failure)
                {
                    if (reqTran.StartedLocal)
                    {
                        await aRequest.RollbackTransactionAsync();
                    }
                    return ActionResponse.CreateErrorResponse("404", response.Message);
                }
                //Assign Owner 
                if (Obj.BillingInfoExists == false)
                {
                    var followerManager = DependencyConfig.Resolve<Unibase.Platform.Forms.Managers.IFollowerManager>();

                    var follower = new Unibase.Platform.Forms.Requests.Follower
                    {
                        FollowerId = 0,
                        FollowId = Obj.OrganizationId,
                        UserId= Obj.OrganizationId
                    };

                    var followerResponse = await followerManager.AddFollowerAsync(aRequest, follower);
                    if (followerResponse.Status == ResponseStatus.Failure)
                    {
                        if (reqTran.StartedLocal)
                        {
                            await aRequest.RollbackTransactionAsync();
                        }
                        return ActionResponse.CreateErrorResponse("404", followerResponse.Message);
                    }
                }
                // The commit uses the same StartedLocal guard as the rollbacks. When the flag is
                // false, nothing is committed here, but the success response is still returned.
                if (reqTran.StartedLocal)
                {
                    await aRequest.CommitTransactionAsync();
                }
                return ActionResponse.CreateSuccessResponse("200", "Billing info saved succesfully");
            }
        }
        #endregion Machines
        #endregion Public Methods
    }
}
