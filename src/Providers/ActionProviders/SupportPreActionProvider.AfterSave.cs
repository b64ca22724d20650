/*
 * Runs after a support form is saved and links the new ticket to its contact, then spreads the
 * saved contact's details across related tables. It reads ids from the saved records' parameters
 * and values from the request object, which carries JSON strings for map, navigation tag and
 * issues. It updates the ticket, adds missing ticket-issue links, and loads the ticket group whose
 * app, tag and line of business drive the rest. For a contact with no installed app, it also gives
 * the contact a stage, series number and tags. The steps run in sequence, and an error returned
 * midway leaves the earlier writes in place.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Bizgaze.CRM.Contacts.Managers;
using Bizgaze.Support.Infos;
using Bizgaze.Support.Managers;
using Bizgaze.Support.Requests;
using Unibase.Data;
using Unibase.Data.Expressions;
using Unibase.Data.Sql;
using Unibase.Dependency;
using Unibase.Platform.Apps.Managers;
using Unibase.Platform.Common.Managers;
using Unibase.Platform.Data;
using Unibase.Platform.Forms.Managers;
using Unibase.Platform.Forms.Providers;
using Unibase.Platform.Forms.Requests;
using Unibase.Platform.Managers;
using Unibase.Platform.Membership.Managers;
using Unibase.Platform.Membership.Requests;

namespace Welvivia.Providers.ActionProviders
{
    public partial class SupportPreActionProvider : BaseManager, IFormActionProvider
    {
        /// <summary>
        /// Every lookup below uses the saved records' parameters for the just-saved rows, matched
        /// by table name. The form must supply contact, email and ticket parameters: Find returns
        /// null for a missing one and the indexer access then throws. The contact-number parameter
        /// is optional, and the organization parameter is needed only when contact_type is not 2.
        /// </summary>
        public async Task<ActionResponse<FormActionResponse>> OnAfterSave(ActionRequest request, FormActionProviderObject providerObject)
        {
            var req = SelectRequest.FromRequest(request);
            var supMan = DependencyConfig.Resolve<ISupportManager>();
            var commonMan = DependencyConfig.Resolve<ICommonManager>();
            var dataContext = DependencyConfig.Resolve<IDbContext>();
            var responseData = providerObject.RequestObject;
            List<DocParameter> docParameters = providerObject.DocParametersList;
            IDictionary<string, object> dicRequestObj = responseData["RequestObj"] as IDictionary<string, object>;
            DocParameter contactParam = docParameters.Find(x => x.DocType == "bizgazecrm_contacts");
            long contactId = Convert.ToInt64(contactParam.Parameters["contactid"]);
            DocParameter contactEmailparam = docParameters.Find(x => x.DocType == "bizgazecrm_contactemails");
            long contactEmailId = Convert.ToInt64(contactEmailparam.Parameters["contactemailid"]);
            string contactEmail = contactEmailparam.Parameters["emailaddress"].ToString();
            DocParameter contactNumbersparam = docParameters.Find(x => x.DocType == "bizgazecrm_contactnumbers");
            // If the number parameter is absent, the null-conditional chain yields null, so
            // contactNumberId becomes 0 and contactNumber stays null. Both values are written as
            // they are to the contact and user rows further down.
            long contactNumberId = Convert.ToInt64(contactNumbersparam?.Parameters["contactnumberid"]);
            string contactNumber = contactNumbersparam?.Parameters["phonenumber"].ToString();
            // A con_installedappid of 0 marks a contact not yet tied to an app. Every later branch
            // on installedAppId uses that to choose between the existing value and the ticket
            // group's AppId.
            long installedAppId = Convert.ToInt64(dicRequestObj["con_installedappid"]);
            long contactType = Convert.ToInt64(dicRequestObj["contact_type"]);
            string uniId = Convert.ToString(dicRequestObj["unibaseid"]);
            long contactAddressId = 0;
            long userBranchId = 0;
            // A form without a contact-number parameter leaves contactNumber null and skips the
            // length check.
            if (contactNumbersparam != null && contactNumber.Length < 10)
                return ActionResponse<FormActionResponse>.CreateErrorResponse("", "Phone Number should contain 10 digits ");

            long orgId = 0;
            // For contact_type 2 no organization parameter is read and orgId stays 0.
            if (contactType != 2)
            {
                DocParameter contactOrgparam = docParameters.Find(x => x.DocType == "bizgazecrm_organizations");
                orgId = Convert.ToInt64(contactOrgparam.Parameters["organizationid"]);
            }

            DocParameter ticketParam = docParameters.Find(x => x.DocType == "bizgazesupport_tickets");
            // supportmap holds a JSON array as text. Its first element comes back as a JsonElement
            // whose ToString is that element's raw JSON, which is deserialized again into an
            // ExpandoObject so the Latitude and Longitude keys can be read. An empty array throws
            // on the [0] index.
            IDictionary<string, dynamic> supportMap = JsonSerializer.Deserialize((JsonSerializer.Deserialize(dicRequestObj["supportmap"].ToString(), typeof(List<object>)) as List<object>)
          [0].ToString(),
              typeof(ExpandoObject)) as ExpandoObject;
            // ToString on the JsonElement values gives the text form, and latitude and longitude
            // are stored as strings.
            var lat = supportMap["Latitude"].ToString();
            var lon = supportMap["Longitude"].ToString();


            // navigationtag is unpacked the same two-step way as supportmap. Its TagId and
            // TicketGroupId pass through ToString before Convert.ToInt64, so a JSON number and a
            // numeric string both parse.
            var obj = JsonSerializer.Deserialize((JsonSerializer.Deserialize(dicRequestObj["navigationtag"].ToString(), typeof(List<object>)) as List<object>)
          [0].ToString(),
              typeof(ExpandoObject)) as ExpandoObject;

            IDictionary<string, dynamic> navigationTag = obj;
            var tagId = Convert.ToInt64(navigationTag["TagId"].ToString());
            var ticketGroupId = Convert.ToInt64(navigationTag["TicketGroupId"].ToString());
            var ticketId = Convert.ToInt64(ticketParam.Parameters["ticketid"]);
            var insId = Convert.ToInt64(ticketParam.Parameters["installedappid"]);
            var createdby = Convert.ToInt64(ticketParam.Parameters["createdby"]);
            var ticketUpdate = new Update("bizgazesupport_tickets");
            Dictionary<string, object> ticUpdt = new Dictionary<string, object>();
            ticUpdt.Add("contactid", Convert.ToInt64(contactId));
            ticUpdt.Add("tagid", tagId);
            ticUpdt.Add("ticketgroupid", ticketGroupId);
            ticUpdt.Add("latitude", lat);
            ticUpdt.Add("longitude", lon);
            // Only the row whose ticketid comes from the saved ticket's parameters gets the
            // contact, tag, group and coordinates.
            ticketUpdate.Values(ticUpdt).Where(Exp.Eq("ticketid", ticketId));
            await _repository.ExecuteAsync(request, ticketUpdate);

            if (dicRequestObj.ContainsKey("issueids"))
            {
                var ids = "";
                // Only the key's presence is checked, not its value. With the key present,
                // issueids is a JSON array whose first object carries pipe-separated issue names
                // that must be mapped to ids. Without it, issueids is already a pipe-separated id
                // list.
                if (navigationTag.ContainsKey("IsPortabilityProvider"))
                {
                    var navTagIssue = JsonSerializer.Deserialize((JsonSerializer.Deserialize(dicRequestObj["issueids"].ToString(), typeof(List<object>)) as List<object>)
          [0].ToString(),
     typeof(ExpandoObject)) as ExpandoObject;
                    IDictionary<string, dynamic> issueName = navTagIssue;

                    var issueVal = issueName["issuename"].ToString();
                    // Names are not trimmed before lookup. For example, "Noise|Leak" splits into
                    // two names, and if they resolve to ids 12 and 15, ids becomes "12|15|" with a
                    // trailing pipe.
                    var issueNames = issueVal.Split('|');
                    foreach (var iss in issueNames)
                    {
                        if (iss != "")
                        {
                            var issue = await supMan.GetIssueAsync(req, iss);
                            ids += issue.Result.IssueId + "|";
                        }
                    }
                }
                else
                {
                    ids = dicRequestObj["issueids"].ToString();
                }
                // A trailing pipe leaves an empty last entry; the Trim and empty check skip it.
                // For example, "12| 15|" gives "12", "15" and nothing more.
                var issueIds = ids.ToString().Split('|');
                foreach (var i in issueIds)
                {
                    var issueId = i.Trim();
                    if (issueId != "")
                    {
                        var ticketIssue = new Bizgaze.Support.Requests.TicketIssue();
                        // A link is added only when none exists for this ticket and issue, so an
                        // issue already on the ticket is not saved again.
                        var existingIssues = await supMan.GetTicketIssuesAsync(req, ticketId, Convert.ToInt64(issueId));

                        if (existingIssues.Result.Count == 0)
                        {
                            ticketIssue.TicketId = ticketId;
                            ticketIssue.IssueId = Convert.ToInt64(issueId);
                            ticketIssue.InstalledappId = insId;
                            await supMan.SaveTicketIssueAsync(request, ticketIssue);
                        }
                    }
                }
            }
            // The filter is added to req, the same request object later passed to the contact,
            // app, stage, tag and help-setting calls. supportData.Result can be null when no group
            // matches, and the code below guards each use of it.
            var grpCriteria = Exp.Eq(TicketGroup.Property.Id.ToString(), ticketGroupId);
            req.Filter(grpCriteria);
            var grpData = await GetSingleAsync<TicketGroup>(req);
            var supportData = grpData;
            var stageManager = DependencyConfig.Resolve<IStageManager>();
            var appMan = DependencyConfig.Resolve<IAppManager>();
            var contactMan = DependencyConfig.Resolve<IContactManager>();
            var identityMan = DependencyConfig.Resolve<IIdentityManager>();
            var userMan = DependencyConfig.Resolve<IUserManager>();
            var companyManager = DependencyConfig.Resolve<Bizgaze.CRM.Companies.Managers.ICompanyManager>();
            var addressManager = DependencyConfig.Resolve<IAddressManager>();
            var membershipManager = DependencyConfig.Resolve<IMembershipManager>();
            var contact = await contactMan.GetContactAsync(req, contactId);
            long stgId = 0;
            var cin = "";
            // This runs only for a contact without an installed app whose group names an app. The
            // stage comes from the app's stage status looked up with the value 3; if the status or
            // stage is missing, stgId stays 0. In every other case stgId is 0 and cin is empty.
            if (installedAppId == 0 && supportData.Result != null && supportData.Result.AppId != 0)
            {
                var install = await appMan.GetInstalledAppAsync(req, supportData.Result.AppId);
                var stagestat = await stageManager.GeStageStatusByAppkeyAsync(req, install.Result.AppKeyId, 3);
                if (stagestat.Result != null)
                {
                    var stage = await stageManager.GetStageByStageStatusAsync(req, supportData.Result.AppId, stagestat.Result.StageStatusName);
                    if (stage.Result != null)
                    {
                        stgId = stage.Result.StageId;
                    }
                }
                // The series number is generated from the group's app and is written below to the
                // contact and user rows.
                cin = await contactMan.GenerateSeriesAsync(request, supportData.Result.AppId);
            }
            // contact_type 0 is the only case that resolves a branch, address and role for the
            // contact.
            if (contactType == 0)
            {
                long roleId = 0;
                DocParameter userBranchParam = docParameters.Find(x => x.DocType == "bizgazecrm_userbranches");
                // A branch saved with the form is used as it is. Otherwise the help setting's
                // branch is assigned and a new userbranches row is inserted for the contact.
                if (userBranchParam != null)
                    userBranchId = Convert.ToInt64(userBranchParam.Parameters["userbranchid"]);
                else
                {
                    var help = await supMan.GetHelpSettingAsync(req);
                    if (help.Result == null)
                    {
                        // This error comes after the ticket update and issue links above have
                        // already run.
                        return ActionResponse<FormActionResponse>.CreateErrorResponse("", "To Save Branch for new contact need to Create in HelpSetting App");
                    }

                    userBranchId = help.Result.BranchId;
                    var userBr = new EntityOptions
                    {
                        Id = 0,
                        IsIdentity = true,
                        IsNewEntity = true,
                        TableName = "bizgazecrm_userbranches",
                        PkColumn = "userbranchid",
                        IsExcludeFromAudit = false
                    };
                   
                    // The __Id of 0 and __IsNewEntity entries match the EntityOptions above, which
                    // mark the row as new with an identity key.
                    dynamic brachfields = new Dictionary<string, object>();
                    brachfields.Add("userid", contactId);
                    brachfields.Add("branchid", userBranchId);
                    brachfields.Add("__Id", 0);
                    brachfields.Add("__IsNewEntity", true);
                    brachfields.Add("statusid", 1);
                    brachfields.Add("ownerid", 0);
                    await _repository.SaveAsync(request, userBr, brachfields);
                }

                // Without an address parameter, contactAddressId stays 0 and that 0 is written as
                // the default address.
                DocParameter contactaddparam1 = docParameters.Find(x => x.DocType == "bizgazecrm_contactaddress");
                if (contactaddparam1 != null)
                    contactAddressId = Convert.ToInt64(contactaddparam1.Parameters["contactaddressid"]);

                DocParameter userRole = docParameters.Find(x => x.DocType == "unibasepermissions_userroles");
                // A role row from the form is updated through its userroleid. Without one, the
                // help setting's role is added to the contact, and the update further down finds
                // that row by user and role.
                if (userRole != null)
                {
                    roleId = Convert.ToInt64(userRole.Parameters["userroleid"]);
                }
                else
                {                  
                    // The help setting is fetched again here, even when it was already read for
                    // the branch.
                    var help = await supMan.GetHelpSettingAsync(req);
                    if (help.Result == null)
                    {
                        return ActionResponse<FormActionResponse>.CreateErrorResponse("", "To Save Branch for new contact need to Create in HelpSetting App");
                    }
                    roleId = help.Result.RoleId;                    
                    var userRoles = new UserRole
                    {
                        UserId = contactId,
                        RoleId = roleId,
                        IsSysGenerated = true,
                    };
                    await identityMan.AddRoleToUserAsync(request, userRoles);

                }
                // Sets the user and app reference on the form's role row, found by roleId, or on the
                // row just added with the help setting's role, found by contact and role.
                var userRoleUpd = new Update("unibasepermissions_userroles");
                Dictionary<string, object> userRoleUpdFields = new Dictionary<string, object>();
                userRoleUpdFields.Add("userid", contactId);
                if (installedAppId != 0)
                    userRoleUpdFields.Add("installedappid", installedAppId);
                else
                    userRoleUpdFields.Add("installedappid", supportData.Result?.AppId ?? 0);
                userRoleUpd.Values(userRoleUpdFields).Where(userRole != null ? Exp.Eq("userroleid", roleId) : Exp.Eq("userid", contactId) & Exp.Eq("roleid", roleId));
                await _repository.ExecuteAsync(request, userRoleUpd);
            }
            // The default email and number always come from the saved rows, with 0 for an absent
            // number. For a contact with no installed app, the group's app, the resolved stage and
            // the series number are written as well. Type 0 contacts also get the branch and
            // address.
            var contUpdate = new Update("bizgazecrm_contacts");
            Dictionary<string, object> contactFields = new Dictionary<string, object>();
            contactFields.Add("defaultemailid", contactEmailId);
            contactFields.Add("defaultnumberid", contactNumberId);
            if (installedAppId != 0)
                contactFields.Add("installedappid", installedAppId);
            else
            {
                contactFields.Add("installedappid", supportData.Result?.AppId ?? 0);
                contactFields.Add("stageid", stgId);
                if (contactType == 0)
                {
                    contactFields.Add("defaultbranchid", userBranchId);
                    contactFields.Add("defaultaddressid", contactAddressId);
                }
                contactFields.Add("cin", cin);
            }
            contUpdate.Values(contactFields).Where(Exp.Eq("contactid", contactId));
            await _repository.ExecuteAsync(request, contUpdate);

            var userUpdate = new Update("unibasecmn_users");
            Dictionary<string, object> userField = new Dictionary<string, object>();
            // phonenumber is written even when it is null, which happens when no number parameter
            // was saved.
            userField.Add("phonenumber", contactNumber);
            userField.Add("emailaddress", contactEmail);
            // cin is written to the user row only for a contact without an installed app, as for
            // the contact row; an existing contact keeps its value.
            if (installedAppId == 0)
                userField.Add("cin", cin);
            // A supplied unibaseid is kept unless it is empty or "0". Otherwise a new GUID is used
            // with its hyphens removed, which leaves 32 hex characters.
            if (!string.IsNullOrEmpty(uniId) && uniId != "0")
            {
                userField.Add("unibaseid", uniId);
            }
            else
            {
                Guid guid = Guid.NewGuid();
                string uniId2 = guid.ToString();
                uniId2 = uniId2.Replace("-", "");
                userField.Add("unibaseid", uniId2);
            }
            if (installedAppId != 0)
                userField.Add("installedappid", installedAppId);
            else
                userField.Add("installedappid", supportData.Result?.AppId ?? 0);
            userUpdate.Values(userField).Where(Exp.Eq("userid", contactId));
            await _repository.ExecuteAsync(request, userUpdate);
            // All email rows and all number rows of the contact get the same installedappid as the
            // contact.
            var contactEmailUpdate = new Update("bizgazecrm_contactemails");
            Dictionary<string, object> contactEmailField = new Dictionary<string, object>();
            if (installedAppId != 0)
                contactEmailField.Add("installedappid", installedAppId);
            else
                contactEmailField.Add("installedappid", supportData.Result?.AppId ?? 0);
            contactEmailUpdate.Values(contactEmailField).Where(Exp.Eq("contactid", contactId));
            await _repository.ExecuteAsync(request, contactEmailUpdate);
            var contactNumberUpdate = new Update("bizgazecrm_contactnumbers");
            Dictionary<string, object> contactNumberField = new Dictionary<string, object>();
            if (installedAppId != 0)
                contactNumberField.Add("installedappid", installedAppId);
            else
                contactNumberField.Add("installedappid", supportData.Result?.AppId ?? 0);
            contactNumberUpdate.Values(contactNumberField).Where(Exp.Eq("contactid", contactId));
            await _repository.ExecuteAsync(request, contactNumberUpdate);
            // Tagging and the organization stage update apply only to a contact that had no
            // installed app.
            if (installedAppId == 0)
            {
                var tagMan = DependencyConfig.Resolve<ITagManager>();
                var tagItem = new TagItem();
                // A group with TagId 0 adds no tag, and the group-wise tag call is skipped with
                // it.
                if (supportData.Result != null && supportData.Result.TagId != 0)
                {
                    tagItem.RefId = Convert.ToInt64(contactId);
                    tagItem.TagId = supportData.Result.TagId;
                    await tagMan.SaveTagItemAsync(request, tagItem);

                    // The group's line of business and the contact id are passed on for group-wise
                    // tagging.
                    await tagMan.SaveGroupWiseTagAsync(request, supportData.Result.LoBId, Convert.ToInt64(contactId));
                }

                // contact.Result is read without a null check, so the contact must exist. A
                // restricted contact's organization row is left unchanged.
                if (contact.Result.IsRestrictedUser == false && supportData.Result != null)
                {
                    var orgFields = new Update("bizgazecrm_organizations");
                    // This sets organizationid to the contact id on the row matched by orgId,
                    // which is 0 for contact_type 2. The same update writes the app and stage.
                    orgFields.Value("organizationid", contactId);
                    orgFields.Value("installedappid", supportData.Result.AppId);
                    orgFields.Value("stageid", stgId);
                    orgFields.Where(Exp.Eq("organizationid", orgId, "orgid1"));
                    await _repository.ExecuteAsync(request, orgFields);
                }
            }
            else
            {
                // For a contact that already had an app, only the app id of the organization row
                // keyed by the contact id is changed.
                if (supportData.Result != null)
                {
                    var orgFields = new Update("bizgazecrm_organizations");
                    Dictionary<string, object> orgField = new Dictionary<string, object>();
                    orgField.Add("installedappid", supportData.Result.AppId);
                    orgFields.Values(orgField).Where(Exp.Eq("organizationid", contactId));
                    await _repository.ExecuteAsync(request, orgFields);
                }
            }

            // The reply carries the submitted request object back unchanged with the form's
            // default key value.
            FormActionResponse frmResponse = new FormActionResponse
            {
                Obj = responseData as ExpandoObject,
                PkValue = providerObject.DefaultPKValue
            };
            return ActionResponse<FormActionResponse>.CreateSuccessResponse("Success", frmResponse);
        }
    }
}
