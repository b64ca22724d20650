/*
 * Links a contact to a support ticket after the form has saved them. It reads the saved row ids
 * from the document parameters and the form's request object, then writes the contact, tag, group
 * and coordinates onto the ticket and attaches the ticket's issues. Next it loads the ticket
 * group. When the contact has no installed app yet (con_installedappid is 0), it gives the
 * contact, user, email, number and organization rows the group's app, a stage and a generated
 * series value; otherwise the contact keeps its own app. For contact_type 0 it also sets up the
 * user branch, the address and the role. Each update runs through _repository in the order it is
 * reached.
 */
using Bizgaze.CRM.Contacts.Infos;
using Bizgaze.CRM.Contacts.Managers;
using Bizgaze.Support.Infos;
using Bizgaze.Support.Managers;
using Bizgaze.Support.Requests;
using Unibase.Dependency;
using Unibase.Data;
using Unibase.Platform.Common.Managers;
using Unibase.Platform.Data;
using Unibase.Platform.Forms.Providers;
using Unibase.Platform.Forms.Managers;
using Unibase.Platform.Forms.Requests;
using Unibase.Platform.Membership.Managers;
using Unibase.Platform.Membership.Requests;
using Unibase.Platform.Managers;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Data;
using Unibase.Platform.Apps.Managers;
using Unibase.Data.Expressions;
using Unibase.Data.Sql;


namespace Welvivia.Providers.ActionProviders
{
    public partial class SupportPreActionProvider : BaseManager, IFormActionProvider
    {
        /// <summary>
        /// The only check that returns before any write is the phone-length check. The help-setting
        /// errors further down are returned after the ticket and its issue links have already been
        /// written.
        /// </summary>
        public async Task<ActionResponse<FormActionResponse>> Execute(ActionRequest request, List<DocParameter> docParametersList, IDictionary<string, object> obj)
        {
            var selectRequest = SelectRequest.FromRequest(request);
            var _supportManager = DependencyConfig.Resolve<ISupportManager>();
            var _commonManager = DependencyConfig.Resolve<ICommonManager>();
            var _dbContext = DependencyConfig.Resolve<IDbContext>();
            var parentObj = (IDictionary<string, object>)obj;
            var reqObj = parentObj["RequestObj"] as IDictionary<string, object>;
            // The contact and contact-email parameters must be present. Find returns null for a
            // missing DocType, and the Parameters access below would then throw. The
            // contact-number parameter is optional and is read through null-conditional access.
            var contactdocpar = docParametersList.Find(x => x.DocType == "bizgazecrm_contacts");
            long contactid = Convert.ToInt64(((IDictionary<string, object>)contactdocpar.Parameters)["contactid"]);
            var contactemaildocpar = docParametersList.Find(x => x.DocType == "bizgazecrm_contactemails");
            long contactemailid = Convert.ToInt64(((IDictionary<string, object>)contactemaildocpar.Parameters)["contactemailid"]);
            string emailaddress = ((IDictionary<string, object>)contactemaildocpar.Parameters)["emailaddress"].ToString();
            var contactnumberdocpar = docParametersList.Find(x => x.DocType == "bizgazecrm_contactnumbers");
            // With no number parameter, Convert.ToInt64(null) gives 0 and phonenumber stays null.
            // So defaultnumberid is written as 0 and the user row's phonenumber is written as
            // null.
            long contactnumberid = Convert.ToInt64(((IDictionary<string, object>)contactnumberdocpar?.Parameters)?["contactnumberid"]);
            string phonenumber = ((IDictionary<string, object>)contactnumberdocpar?.Parameters)?["phonenumber"].ToString();
            
            var con_installedappid = Convert.ToInt64(reqObj["con_installedappid"]);
            var contact_type = Convert.ToInt64(reqObj["contact_type"]);
            // Convert.ToString on a null value gives an empty string. The unibaseid step below
            // treats that like "0" and generates a new id.
            var unibaseid = Convert.ToString(reqObj["unibaseid"]);
            long contactaddressid = 0;
            long userbranch_id = 0;
            if(contactnumberdocpar != null)
            {
                // This counts characters, not digits. For example, "98765-4321" (10 characters)
                // passes while "987654321" (9 characters) fails.
                if (phonenumber.Length < 10)
                {
                    return ActionResponse<FormActionResponse>.CreateErrorResponse("", "Phone Number should contain 10 digits ");
                }
            } 
            long org_id = 0;
            // org_id stays 0 for individual contacts, so the organization update in the no-app
            // branch then matches organizationid 0. For other contact types the organizations
            // parameter must exist, or this line throws.
            if (contact_type != (long)ContactType.Individual)
            {
                var organizationdocpar = docParametersList.Find(x => x.DocType == "bizgazecrm_organizations");
                org_id = Convert.ToInt64(((IDictionary<string, object>)organizationdocpar.Parameters)["organizationid"]);
            }

            var supportdocpar = docParametersList.Find(x => x.DocType == "bizgazesupport_tickets");
            // supportmap and navigationtag arrive as JSON array strings, and only the first
            // element is used, read as a dynamic map. For example,
            // [{"Latitude":"17.4","Longitude":"78.5"}] yields those two strings. An empty array
            // throws on [0].
            IDictionary<string, dynamic> supportMap = (ExpandoObject)JsonSerializer.Deserialize((JsonSerializer.Deserialize(reqObj["supportmap"].ToString(), typeof(List<object>)) as List<object>)[0].ToString(), typeof(ExpandoObject));
            var latitude = supportMap["Latitude"].ToString();
            var longitude = supportMap["Longitude"].ToString();
            IDictionary<string, dynamic> navigationTag = (ExpandoObject)JsonSerializer.Deserialize((JsonSerializer.Deserialize(reqObj["navigationtag"].ToString(), typeof(List<object>)) as List<object>)[0].ToString(), typeof(ExpandoObject));
            var tagid = Convert.ToInt64(navigationTag["TagId"].ToString());
            var ticketgroupid = Convert.ToInt64(navigationTag["TicketGroupId"].ToString());
            // The ticket id keys every ticket write below, and the ticket's installedappid is
            // reused for new ticket-issue links.
            long ticketid = Convert.ToInt64(((IDictionary<string, object>)supportdocpar.Parameters)["ticketid"]);
            long installed_appid = Convert.ToInt64(((IDictionary<string, object>)supportdocpar.Parameters)["installedappid"]);
            long createdby = Convert.ToInt64(((IDictionary<string, object>)supportdocpar.Parameters)["createdby"]);


            // The ticket is updated before any lookup that can fail, so a later error return
            // leaves this update in place.
            var supportupdquery = new Unibase.Data.Sql.Update("bizgazesupport_tickets");
            Dictionary<string, object> supportvalues = new Dictionary<string, object>();
            supportvalues.Add("contactid", Convert.ToInt64(contactid));
            supportvalues.Add("tagid", Convert.ToInt64(tagid));
            supportvalues.Add("ticketgroupid", ticketgroupid);
            supportvalues.Add("latitude", latitude);
            supportvalues.Add("longitude", longitude);
            supportupdquery.Values(supportvalues).Where(Exp.Eq("ticketid", ticketid));

            await _repository.ExecuteAsync(request, supportupdquery);



            if (reqObj.ContainsKey("issueids"))
            {
                string issueids = string.Empty;
                // Only the key's presence is tested, not its value. In this mode issueids holds
                // issue names joined by '|', and each name is resolved to its id. For example,
                // "Billing|Network" becomes "12|15|", with a trailing separator.
                if (navigationTag.ContainsKey("IsPortabilityProvider"))
                {
                    IDictionary<string, dynamic> issueobj = (ExpandoObject)JsonSerializer.Deserialize((JsonSerializer.Deserialize(reqObj["issueids"].ToString(), typeof(List<object>)) as List<object>)[0].ToString(), typeof(ExpandoObject));
                    var issuename = issueobj["issuename"].ToString();
                    var issuenamesplit = issuename.Split('|');
                    foreach (var i in issuenamesplit)
                    {
                        if (i != "")
                        {
                            var issue = await _supportManager.GetIssueAsync(selectRequest, i);
                            issueids += issue.Result.IssueId + "|";
                        }
                    }
                }
                else
                {
                    // Otherwise the request already carries issue ids joined by '|'.
                    issueids = reqObj["issueids"].ToString();
                }
                var issues = issueids.ToString().Split('|');
                foreach (var name in issues)
                {
                    string iname = name.Trim();
                    // Blank pieces, such as the one after a trailing '|', are skipped. A
                    // non-numeric piece makes Convert.ToInt64 throw.
                    if (iname != "")
                    {
                        Bizgaze.Support.Requests.TicketIssue TicketIssue = new Bizgaze.Support.Requests.TicketIssue();
                        var tktissue = await _supportManager.GetTicketIssuesAsync(selectRequest, ticketid, Convert.ToInt64(iname));
                        // A link is saved only when none exists yet for this ticket and issue, so
                        // resubmitting the same ids adds no duplicates.
                        if (tktissue.Result.Count == 0)
                        {
                            TicketIssue.TicketId = ticketid;
                            TicketIssue.IssueId = Convert.ToInt64(iname);
                            TicketIssue.InstalledappId = installed_appid;
                            await _supportManager.SaveTicketIssueAsync(request, TicketIssue);
                        }
                    }
                }

            }

            // The ticket group supplies the app, tag and line of business used below. Its Result
            // may be null; the steps below then fall back to app 0 or skip the group-dependent
            // writes.
            selectRequest.Filter(Exp.Eq(TicketGroup.Property.TicketGroupId.ToString(), ticketgroupid));
            var ticketgroup = await GetSingleAsync<TicketGroup>(selectRequest);
            var stageManager = DependencyConfig.Resolve<IStageManager>();
            var appManager = DependencyConfig.Resolve<IAppManager>();
            var contactManager = DependencyConfig.Resolve<IContactManager>();
            var identityManager = DependencyConfig.Resolve<IIdentityManager>();
            var userManager = DependencyConfig.Resolve<IUserManager>();
            var companyManager = DependencyConfig.Resolve<Bizgaze.CRM.Companies.Managers.ICompanyManager>();
            var addressManager = DependencyConfig.Resolve<IAddressManager>();
            var membershipManager = DependencyConfig.Resolve<IMembershipManager>();
            var contact = await contactManager.GetContactAsync(selectRequest, contactid);

            long stageid = 0;
            string cin = "";

            // A stage and serial number are only produced for contacts not yet tied to an app, and
            // only when the group names an app. Otherwise stageid stays 0 and cin stays empty; the
            // contact and user rows get them only when the contact is not yet tied to an app.
            if (con_installedappid == 0 && ticketgroup.Result != null && ticketgroup.Result.AppId != 0)
            {
                var appobj = await appManager.GetInstalledAppAsync(selectRequest, ticketgroup.Result.AppId);
                // This looks up a stage status for the app's key, then the stage with that status
                // in the group's app. If either lookup finds nothing, stageid stays 0 while cin is
                // still generated.
                var stageStatusobj = await stageManager.GeStageStatusByAppkeyAsync(selectRequest, appobj.Result.AppKeyId, 3);
                if (stageStatusobj.Result != null)
                {
                    var stage = await stageManager.GetStageByStageStatusAsync(selectRequest, ticketgroup.Result.AppId, stageStatusobj.Result.StageStatusName);
                    if (stage.Result != null)
                    {
                        stageid = stage.Result.StageId;
                    }
                }

                cin = await contactManager.GenerateSeriesAsync(request, ticketgroup.Result.AppId);
            }


            if (contact_type == 0)
            {
                // A branch link saved with the form is used as is. Otherwise the help setting's
                // branch is inserted as a new bizgazecrm_userbranches row whose userid is the
                // contact id.
                var contactbranchdocpar = docParametersList.Find(x => x.DocType == "bizgazecrm_userbranches");
                if (contactbranchdocpar != null)
                {
                    userbranch_id = Convert.ToInt64(((IDictionary<string, object>)contactbranchdocpar.Parameters)["userbranchid"]);
                }
                else
                {
                    var helpSetting = await _supportManager.GetHelpSettingAsync(selectRequest);
                    if(helpSetting.Result == null)
                    {
                        // This return leaves the ticket update and any issue links saved above in
                        // place.
                        return ActionResponse<FormActionResponse>.CreateErrorResponse("", "To Save Branch for new contact need to Create in HelpSetting App");
                    }
                    userbranch_id = helpSetting.Result.BranchId;
                    Unibase.Platform.Data.EntityOptions entityOptions = new Unibase.Platform.Data.EntityOptions()
                    {
                        Id = 0,
                        IsIdentity = true,
                        IsNewEntity = true,
                        TableName = "bizgazecrm_userbranches",
                        PkColumn = "userbranchid",
                        IsExcludeFromAudit = false,
                    };
                    dynamic userbranchobj = new Dictionary<string, object>();
                    userbranchobj.Add("userid", contactid);
                    userbranchobj.Add("branchid", userbranch_id);
                    userbranchobj.Add("__Id", 0);
                    userbranchobj.Add("__IsNewEntity", true);
                    userbranchobj.Add("statusid", 1);
                    userbranchobj.Add("ownerid", 0);
                    await _repository.SaveAsync(request, entityOptions, userbranchobj);
                }
    
                // Without an address parameter, contactaddressid stays 0 and is written as the
                // contact's default address.
                var contactaddressdocpar = docParametersList.Find(x => x.DocType == "bizgazecrm_contactaddress");
                if (contactaddressdocpar != null)
                {
                    contactaddressid = Convert.ToInt64(((IDictionary<string, object>)contactaddressdocpar.Parameters)["contactaddressid"]);
                }

                long role_id = 0;
                var roledocpar = docParametersList.Find(x => x.DocType == "unibasepermissions_userroles");
                if (roledocpar == null)
                {
                    // The help setting is fetched again here, so a contact missing both a branch
                    // and a role parameter reads it twice.
                    var helpSetting = await _supportManager.GetHelpSettingAsync(selectRequest);
                    if (helpSetting.Result == null)
                    {
                        return ActionResponse<FormActionResponse>.CreateErrorResponse("", "To Save Branch for new contact need to Create in HelpSetting App");
                    }
                    // In this path role_id holds a role id. In the other path it holds a
                    // userroleid, so the update below matches this path's row by contact and role.
                    role_id = helpSetting.Result.RoleId;
                    var userRole = new UserRole()
                    {
                        UserId = contactid,
                        RoleId = role_id,
                        IsSysGenerated = true
                    };
                    await identityManager.AddRoleToUserAsync(request, userRole);
                }
                else
                {
                    role_id = Convert.ToInt64(((IDictionary<string, object>)roledocpar.Parameters)["userroleid"]);
                }

                var roleupdquery = new Unibase.Data.Sql.Update("unibasepermissions_userroles");
                Dictionary<string, object> rolevalues = new Dictionary<string, object>();
                rolevalues.Add("userid", contactid);
                // The role row takes the contact's existing app if it has one. Otherwise it takes
                // the group's app, or 0 when no group was found.
                if (con_installedappid != 0)
                    rolevalues.Add("installedappid", con_installedappid);
                else
                    rolevalues.Add("installedappid", ticketgroup.Result?.AppId ?? 0);
                roleupdquery.Values(rolevalues).Where(roledocpar != null ? Exp.Eq("userroleid", role_id) : Exp.Eq("userid", contactid) & Exp.Eq("roleid", role_id));

                await _repository.ExecuteAsync(request, roleupdquery);

            }


            // When the contact already has an app, only the default email, default number and that
            // app are written. Its stage, cin, branch and address are left as they are.
            var contactupdquery = new Unibase.Data.Sql.Update("bizgazecrm_contacts");
            Dictionary<string, object> contactvalues = new Dictionary<string, object>();
            contactvalues.Add("defaultemailid", contactemailid);
            contactvalues.Add("defaultnumberid", contactnumberid);
            if (con_installedappid != 0)
            {
                contactvalues.Add("installedappid", con_installedappid);
            }
            else
            {
                contactvalues.Add("installedappid", ticketgroup.Result?.AppId ?? 0);
                contactvalues.Add("stageid", stageid);

                if(contact_type == 0)
                {
                    contactvalues.Add("defaultbranchid", userbranch_id);
                    contactvalues.Add("defaultaddressid", contactaddressid);
                }

                contactvalues.Add("cin", cin);
            }
            contactupdquery.Values(contactvalues).Where(Exp.Eq("contactid", contactid));

            await _repository.ExecuteAsync(request, contactupdquery);


            // The user row is matched by userid equal to the contact id, so the contact and its
            // user share one id.
            var userupdquery = new Unibase.Data.Sql.Update("unibasecmn_users");
            Dictionary<string, object> uservalues = new Dictionary<string, object>();
            uservalues.Add("phonenumber", phonenumber);
            uservalues.Add("emailaddress", emailaddress);
            // cin is written only for contacts without an app, matching the contact row, so an
            // existing user's cin is kept.
            if (con_installedappid == 0)
                uservalues.Add("cin", cin);
            // A supplied unibaseid is kept unless it is empty or "0". Otherwise a new GUID with
            // its dashes removed is stored, which is a 32-character hex string.
            if (!string.IsNullOrEmpty(unibaseid) && unibaseid != "0")
            {
                uservalues.Add("unibaseid", unibaseid);
            }
            else
            {
                var guid = Guid.NewGuid();
                var unibase_id = guid.ToString();
                unibase_id = unibase_id.Replace("-", "");
                uservalues.Add("unibaseid", unibase_id);
            }            
            if (con_installedappid != 0)
            {
                uservalues.Add("installedappid", con_installedappid);

            }
            else
            {
                uservalues.Add("installedappid", ticketgroup.Result?.AppId ?? 0);
            }
            userupdquery.Values(uservalues).Where(Exp.Eq("userid", contactid));

            await _repository.ExecuteAsync(request, userupdquery);

            // Every email row and every number row of the contact gets the same app, not just the
            // defaults chosen above.
            var emailupdquery = new Unibase.Data.Sql.Update("bizgazecrm_contactemails");
            Dictionary<string, object> emailvalues = new Dictionary<string, object>();
            if (con_installedappid != 0)
            {
                emailvalues.Add("installedappid", con_installedappid);
            }
            else
            {
                emailvalues.Add("installedappid", ticketgroup.Result?.AppId ?? 0);
            }
            emailupdquery.Values(emailvalues).Where(Exp.Eq("contactid", contactid));

            await _repository.ExecuteAsync(request, emailupdquery);

            var phoneupdquery = new Unibase.Data.Sql.Update("bizgazecrm_contactnumbers");
            Dictionary<string, object> phonevalues = new Dictionary<string, object>();
            if (con_installedappid != 0)
            {
                phonevalues.Add("installedappid", con_installedappid);
            }
            else
            {
                phonevalues.Add("installedappid", ticketgroup.Result?.AppId ?? 0);
            }
            phoneupdquery.Values(phonevalues).Where(Exp.Eq("contactid", contactid));

            await _repository.ExecuteAsync(request, phoneupdquery);


            if (con_installedappid == 0)
            {
                /////Group Wise Tag
                var _tagManager = DependencyConfig.Resolve<ITagManager>();
                // This tags the contact with the group's tag, then applies the group-wise tag for
                // the group's line of business. The second call's response is not read.
                Unibase.Platform.Forms.Requests.TagItem tagItem = new Unibase.Platform.Forms.Requests.TagItem();
                if (ticketgroup.Result != null && ticketgroup.Result.TagId != 0)
                {
                    tagItem.RefId = Convert.ToInt64(contactid);
                    tagItem.TagId = ticketgroup.Result.TagId;
                    await _tagManager.SaveTagItemAsync(request, tagItem);
                    var groupwiseTagResponse = await _tagManager.SaveGroupWiseTagAsync(request, ticketgroup.Result.LoBId, Convert.ToInt64(contactid));
                }

                // For a contact that is not restricted, this updates the organization row found by
                // org_id. It sets that row's organizationid to the contact id, its app to the
                // group's app and its stage to stageid.
                if (!contact.Result.IsRestrictedUser && ticketgroup.Result != null)
                {
                    var orgupdquery = new Unibase.Data.Sql.Update("bizgazecrm_organizations").Value("organizationid", contactid).Value("installedappid", ticketgroup.Result.AppId).Value("stageid", stageid).Where(Exp.Eq("organizationid", org_id, "orgid1"));
                    await _repository.ExecuteAsync(request, orgupdquery);
                }
            }
            else
            {
                // For a contact already tied to an app, the organization whose id equals the
                // contact id takes the group's app, not con_installedappid.
                if (ticketgroup.Result != null)
                {
                    var orgupdquery = new Unibase.Data.Sql.Update("bizgazecrm_organizations");
                    Dictionary<string, object> orgvalues = new Dictionary<string, object>();
                    orgvalues.Add("installedappid", ticketgroup.Result.AppId);
                    orgupdquery.Values(orgvalues).Where(Exp.Eq("organizationid", contactid));

                    await _repository.ExecuteAsync(request, orgupdquery);
                }
            }


            // obj itself is returned, cast with as, so the success payload is null when obj is not
            // a FormActionResponse.
            return ActionResponse<FormActionResponse>.CreateSuccessResponse("Success", parentObj as FormActionResponse);
        }
    }
}
