/*
 * Completes the save of a support ticket form by linking the saved ticket to its contact and
 * filling in the contact's related rows. It reads the rows the form already saved (contact, email,
 * number, organization, ticket, and optionally branch, address and role) from the doc parameter
 * list, and reads JSON fields from the raw RequestObj dictionary. It first updates the ticket and
 * attaches any issues not yet linked. It then loads the ticket group chosen by the navigation tag.
 * When the contact has no installed app, it takes the stage, cin series, tag and organization
 * values from that group's app. It then writes the installed app and default ids into the
 * contacts, users, emails, numbers and organizations tables, and returns the request object with
 * the primary key.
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
using Unibase.Helpers;
using Unibase.Platform;
using Unibase.Platform.Apps.Managers;
using Unibase.Platform.Common.Managers;
using Unibase.Platform.Data;
using Unibase.Platform.Forms.Managers;
using Unibase.Platform.Forms.Providers;
using Unibase.Platform.Forms.Requests;
using Unibase.Platform.Managers;
using Unibase.Platform.Membership.Requests;
using Exception = System.Exception;
using StringSplitOptions = System.StringSplitOptions;
using Bizgaze.CRM.Companies.Managers;
using Unibase.Platform.Apps.Infos;
using Unibase.Platform.Membership.Managers;
using Stage = Unibase.Platform.Apps.Infos.Stage;
using TicketIssue = Bizgaze.Support.Requests.TicketIssue;


namespace Welvivia.Providers.ActionProviders
{
    public partial class SupportPostActionProvider : BaseManager, IFormActionProvider
    {
        public async Task<ActionResponse<FormActionResponse>> OnPostAsync(ActionRequest request, FormActionProviderObject providerObject)
        {

            // The same parameter object is passed to every manager read below, including the reads
            // made after the ticket group filter is added to it.
            var parameter = SelectRequest.FromRequest(request);
            var supportManager = DependencyConfig.Resolve<ISupportManager>();
            var commonManager = DependencyConfig.Resolve<ICommonManager>();

            var dbContext = DependencyConfig.Resolve<IDbContext>();

            var requestObject = providerObject.RequestObject;
            // PkValue goes into the request object, which is handed back unchanged as Obj in the
            // success response at the end.
            requestObject.Add("PkValue", providerObject.DefaultPKValue);
            var docParameters = providerObject.DocParametersList;

            // Contact
            var p = requestObject["RequestObj"] as IDictionary<string, object>;
            // Find returns null when no row of that doc type was saved. The contact, email and
            // number rows are read straight away, so the form must always supply them.
            var contactDocParameter = docParameters.Find(x => x.DocType.Equals("bizgazecrm_contacts"));
            // Parameters is dynamic, so Convert.ToInt64 converts whatever value type the saved row
            // holds for contactid.
            long contactId = Convert.ToInt64(contactDocParameter.Parameters.contactid);

            //Email
            var emailDocParameter = docParameters.Find(x => x.DocType.Equals("bizgazecrm_contactemails"));
            long contactEmailId = Convert.ToInt64(emailDocParameter.Parameters.contactemailid);
            string contactEmail = emailDocParameter.Parameters.emailaddress.ToString();

            //Number
            var phoneDocParameter = docParameters.Find(x => x.DocType.Equals("bizgazecrm_contactnumbers"));
            long contactNumberId = Convert.ToInt64(phoneDocParameter.Parameters.contactnumberid);
            string phoneNumber = phoneDocParameter.Parameters.phonenumber.ToString();

            // A con_installedappid of 0 selects the path that takes its app, stage and cin from
            // the ticket group. Any other value is written back as it stands to each table.
            var installedAppId = Convert.ToInt64(p["con_installedappid"]);
            // contact_type 2 skips the organization lookup, and 0 adds the user branch and role
            // handling further down.
            var contactType = Convert.ToInt64(p["contact_type"]);
            var unibaseId = Convert.ToString(p["unibaseid"]);
            long userBranchId = 0;
            long addressId = 0;

            // Length counts characters, not digits. For example, "98765" (5) is rejected, while
            // anything of 10 or more characters passes.
            if (phoneDocParameter != null && phoneNumber.Length < 10)
                return ActionResponse<FormActionResponse>.CreateErrorResponse("404", "Phone Number should contain 10 digits ");

            long organizationid = 0;
            // For every type except 2 an organization row is required. For type 2, organizationid
            // stays 0, and the organizations update further down then matches on 0.
            if (contactType != 2)
            {
                var orgDocparameter = docParameters.Find(x => x.DocType.Equals("bizgazecrm_organizations"));
                organizationid = Convert.ToInt64(orgDocparameter.Parameters.organizationid);
            }

            // Support Ticket  
            var ticketDocParameters = docParameters.Find(x => x.DocType.Equals("bizgazesupport_tickets"));
            // supportmap holds a JSON array. Its first element is turned back into text and parsed
            // as an ExpandoObject so its keys can be read by name. An empty array or a missing
            // Latitude or Longitude key throws.
            IDictionary<string, dynamic> supportMap = (ExpandoObject)JsonSerializer.Deserialize((JsonSerializer.Deserialize(p["supportmap"].ToString(), typeof(List<object>)) as List<object>)![0].ToString()!, typeof(ExpandoObject));

            var loc_latitude = supportMap["Latitude"].ToString();
            var loc_longitude = supportMap["Longitude"].ToString();
            // navigationtag is parsed the same way, and its first element must carry both TagId
            // and TicketGroupId.
            IDictionary<string, dynamic> navigationTags = (ExpandoObject)JsonSerializer.Deserialize((JsonSerializer.Deserialize(p["navigationtag"].ToString()!, typeof(List<object>)) as List<object>)![0].ToString()!, typeof(ExpandoObject));
            var tagId = Convert.ToInt64(navigationTags["TagId"].ToString());

            var ticketGroupId = Convert.ToInt64(navigationTags["TicketGroupId"].ToString());
            var ticketId = Convert.ToInt64(ticketDocParameters.Parameters.ticketid);
            var tInstalledAppId = Convert.ToInt64(ticketDocParameters.Parameters.installedappid);
            var createdbyId = Convert.ToInt64(ticketDocParameters.Parameters.createdby);


            // The ticket is linked to the contact, tag, ticket group and location first. A later
            // error return leaves this update and any issue links in place.
            var updateTicket = new Update("bizgazesupport_tickets");
            var updateValues = new Dictionary<string, object> {{"contactid", contactId}, {"tagid", tagId}, {"ticketgroupid", ticketGroupId}, {"latitude", loc_latitude}, {"longitude", loc_longitude}};

            // The Where on ticketid limits the update to this ticket's row alone.
            updateTicket.Values(updateValues).Where(Exp.Eq("ticketid", ticketId));
            await _repository.ExecuteAsync(request, updateTicket);


            // Issues are optional. Without an issueids key, no issue links are touched.
            if (p.ContainsKey("issueids"))
            {
                var issueText = "";
                // Only the presence of the IsPortabilityProvider key matters, not its value. In
                // that case issueids is a JSON array whose first element holds pipe-separated
                // issue names, and each name is looked up to its id.
                if (navigationTags.ContainsKey("IsPortabilityProvider"))
                {
                    IDictionary<string, dynamic> issueObject = (ExpandoObject)JsonSerializer.Deserialize(
                        (JsonSerializer.Deserialize(p["issueids"].ToString()!, typeof(List<object>)) as List<object>)![0].ToString()!,
                        typeof(ExpandoObject));
                    var issueNameText = issueObject["issuename"].ToString();
                    foreach (var issueName in issueNameText.Split('|'))
                    {
                        // Empty pieces, such as the one after a trailing pipe, are skipped. Names
                        // "A|B" that resolve to ids 12 and 15 give "12|15|".
                        if (issueName != "")
                        {
                            var issueResult = await supportManager.GetIssueAsync(parameter, issueName);
                            issueText += issueResult.Result.IssueId + "|";
                        }
                    }
                }
                else
                {
                    // Otherwise issueids is used directly as a pipe-separated list of issue ids.
                    issueText = p["issueids"].ToString();
                }

                // Splitting "12|15|" gives "12", "15" and "", and the empty piece is dropped by
                // the trim check below. Whitespace-only pieces are dropped the same way.
                var issues = issueText.Split('|');
                foreach(var issueid in issues)
                {
                    var issueIdvalue = issueid.Trim();
                    if(issueIdvalue!=""){
                        var issue = new TicketIssue();
                        // A link is saved only when the lookup for this ticket and issue returns
                        // no rows, so an issue already attached is not added again.
                        if ((await    supportManager.GetTicketIssuesAsync(parameter,ticketId,Convert.ToInt64(issueIdvalue))).Result.Count==0)
                        {
                            issue.TicketId = ticketId;
                            issue.IssueId = Convert.ToInt64(issueIdvalue);
                            // The link takes the ticket's installed app, not the contact's.
                            issue.InstalledappId = tInstalledAppId;

                            await supportManager.SaveTicketIssueAsync(request, issue);

                        }
                    }
                }
            }

            var groupFilter = Exp.Eq(TicketGroup.Property.TicketGroupId.ToString(), ticketGroupId);
            parameter.Filter(groupFilter);
            // The ticket group may not be found. Later code then guards with null checks and falls
            // back to an app id of 0.
            var ticketGroup = await base.GetSingleAsync<TicketGroup>(parameter);

            #region Contact Updation

            var stageManager = DependencyConfig.Resolve<IStageManager>();
            var appManager = DependencyConfig.Resolve<IAppManager>();
            var contactManager = DependencyConfig.Resolve<IContactManager>();
            var identityManager = DependencyConfig.Resolve<IIdentityManager>();
            var userManager = DependencyConfig.Resolve<IUserManager>();
            var companyManager = DependencyConfig.Resolve<ICompanyManager>();
            var addressManger = DependencyConfig.Resolve<IAddressManager>();
            var membershipManager = DependencyConfig.Resolve<IMembershipManager>();

            var contactResult = await contactManager.GetContactAsync(parameter, contactId);
            var cinSeries = "";
            var contactstageId = 0L;

            // A stage and cin are derived only for a contact without an installed app whose ticket
            // group has a nonzero AppId. Otherwise contactstageId stays 0 and cinSeries stays
            // empty, and those defaults are still written when installedAppId is 0.
            if (installedAppId == 0L && ticketGroup.Result != null && ticketGroup.Result.AppId != 0)
            {
                var installedApp = await appManager.GetInstalledAppAsync(parameter, ticketGroup.Result.AppId);
                // If no stage status, or no stage for its name in the group's app, is found, the
                // stage id stays 0.
                var stageStatus = await stageManager.GeStageStatusByAppkeyAsync(parameter, installedApp.Result.AppKeyId, 3);
                if (stageStatus.Result != null)
                {
                    var stageResult = await stageManager.GetStageByStageStatusAsync(parameter, ticketGroup.Result.AppId, stageStatus.Result.StageStatusName);
                    if (stageResult.Result != null)
                        contactstageId = stageResult.Result.StageId;
                }
                // This runs once per new contact and its value is written to both the contact's
                // and the user's cin. An existing contact and its user keep their cin.
                cinSeries = await contactManager.GenerateSeriesAsync(request,ticketGroup.Result.AppId);
                  
            }


           
            // Only contact_type 0 gets a user branch and role set up or updated here.
            if (contactType==0)
            {
                var roleid = 0L;


                var userBranchDocParameters = docParameters.Find(x => x.DocType.Equals("bizgazecrm_userbranches"));
                // With no branch row on the form, the help setting supplies the branch. A new
                // userbranches row is then inserted that uses the contact id as the user id,
                // matching the users update further down, which also keys on contactid.
                if (userBranchDocParameters == null)
                {
                    // If no help setting exists, the method returns an error. The ticket and issue
                    // writes above stay in place.
                    var helpSettingResult = await supportManager.GetHelpSettingAsync(parameter);

                    if (helpSettingResult.Result == null)
                    {
                        return ActionResponse<FormActionResponse>.CreateErrorResponse("404", "To Save Branch for new contact need to Create in HelpSetting App");
                    }

                    userBranchId = helpSettingResult.Result.BranchId;

                    // Id 0 with IsIdentity and IsNewEntity makes this an insert with a generated
                    // key. The __Id and __IsNewEntity values repeat that in the row data.
                    var userBranchEo = new EntityOptions { Id = 0, IsIdentity = true, IsNewEntity = true, TableName = "bizgazecrm_userbranches", PkColumn = "userbranchid", IsExcludeFromAudit = false };
                    dynamic userBranchvalues = new Dictionary<string, object>();
                    userBranchvalues.Add("userid", contactId);
                    userBranchvalues.Add("branchid", userBranchId);
                    userBranchvalues.Add("__Id", 0);
                    userBranchvalues.Add("__IsNewEntity", true);
                    userBranchvalues.Add("statusid", 1);
                    userBranchvalues.Add("ownerid", 0);
                    await _repository.SaveAsync(request, userBranchEo, userBranchvalues);
                }
                else
                    userBranchId = Convert.ToInt64(userBranchDocParameters.Parameters.userbranchid);
            

                // The address is optional. Without it, addressId stays 0 and is still written as
                // defaultaddressid.
                var addressDocParameters = docParameters.Find(x => x.DocType.Equals("bizgazecrm_contactaddress"));
                if (addressDocParameters != null)
                    addressId = Convert.ToInt64(addressDocParameters.Parameters.contactaddressid);


                var userRoleDocParameters = docParameters.Find(x => x.DocType.Equals("unibasepermissions_userroles"));


                // With no role on the form, the role id from the help setting is granted to the
                // contact as a system-generated role. The update below then matches that row by
                // the contact and role id, as it has no userrole row id.
                if ( userRoleDocParameters== null)
                {

                    // The help setting is read a second time here, so a form missing both branch
                    // and role reads it twice.
                    var helpSettingResult = await supportManager.GetHelpSettingAsync(parameter);

                    if (helpSettingResult.Result == null)
                    {
                        return ActionResponse<FormActionResponse>.CreateErrorResponse("404", "To Save Branch for new contact need to Create in HelpSetting App");
                    }
                    roleid = helpSettingResult.Result.RoleId;


                    var tenantUserRole = new UserRole {UserId = contactId, RoleId = roleid, IsSysGenerated = true};
                    await identityManager.AddRoleToUserAsync(request, tenantUserRole);
                }
                else
                {
                    // In this branch roleid holds the userroleid of the form's row, not a role id,
                    // and the update below matches by userroleid.
                    roleid = Convert.ToInt64(userRoleDocParameters.Parameters.userroleid);
                }

               

                // update Contactid for User Roles
                var userRoleupdateQuery = new Update("unibasepermissions_userroles");
                var userRolevalues = new Dictionary<string, object>();

                userRolevalues.Add("userid", contactId);
                // This is the same choice made for every table in this method: keep the contact's
                // own installed app if set, else use the ticket group's app, or 0 when no ticket
                // group was found.
                if (installedAppId != 0)
                {
                    userRolevalues.Add("installedappid", installedAppId);
                }
                else
                    userRolevalues.Add("installedappid", ticketGroup.Result?.AppId ?? 0);

                // The filter depends on where roleid came from: the row id when the form supplied
                // the row, or the contact and role pair for the row just granted.
                userRoleupdateQuery.Values(userRolevalues).Where(userRoleDocParameters != null ? Exp.Eq("userroleid", roleid) : Exp.Eq("userid", contactId) & Exp.Eq("roleid", roleid));
                await _repository.ExecuteAsync(request, userRoleupdateQuery);

            }


            // update Contactid for Contact
            var contactUpdateQuery = new Update("bizgazecrm_contacts");
            var values = new Dictionary<string, object>();

            values.Add("defaultemailid", contactEmailId);
            values.Add("defaultnumberid", contactNumberId);

            // A contact with an installed app keeps its stage, cin, branch and address. Only the
            // default email, number and app are written.
            if (installedAppId != 0)
            {
                values.Add("installedappid", installedAppId);
            }
            else
            {
                values.Add("installedappid", ticketGroup.Result?.AppId ?? 0);
                values.Add("stageid", contactstageId);
                // Branch and address defaults are set only for contact_type 0, the one type for
                // which they were resolved above.
                if (contactType == 0)
                {
                    values.Add("defaultbranchid", userBranchId);
                    values.Add("defaultaddressid", addressId);
                }

                values.Add("cin", cinSeries);
            }
            contactUpdateQuery.Values(values).Where(Exp.Eq("contactid", contactId));
            await _repository.ExecuteAsync(request, contactUpdateQuery);


            //Update Userid for user
            var userupdateQuery = new Update("unibasecmn_users");
            var uservalues = new Dictionary<string, object>();
            // The user's phone and email are always overwritten with the values from the form's
            // contact rows.
            uservalues.Add("phonenumber", phoneNumber);
            uservalues.Add("emailaddress", contactEmail);
            if (installedAppId == 0)
                uservalues.Add("cin", cinSeries);
            // A supplied unibaseid is kept unless it is empty or "0". Otherwise a new Guid is used
            // with its hyphens removed, turning its 36-character form into 32 hex characters.
            if (!string.IsNullOrEmpty(unibaseId) && unibaseId != "0")
                uservalues.Add("unibaseid", unibaseId);
            else
            {
                var guid = Guid.NewGuid();
                var guidString = guid.ToString();
                guidString = guidString.Replace("-", "");
                uservalues.Add("unibaseid", guidString);
            }
          

            if (installedAppId != 0)
            {
                uservalues.Add("installedappid", installedAppId);
            }
            else
                uservalues.Add("installedappid", ticketGroup.Result?.AppId ?? 0);

            userupdateQuery.Values(uservalues).Where(Exp.Eq("userid", contactId));
            await _repository.ExecuteAsync(request, userupdateQuery);

            //Update Installedappid for contact Emails
            var contactEmailsupdateQuery = new Update("bizgazecrm_contactemails");
            var contactEmailvalues = new Dictionary<string, object>();

            if (installedAppId != 0)
            {
                contactEmailvalues.Add("installedappid", installedAppId);
            }
            else
            {
                contactEmailvalues.Add("installedappid", ticketGroup.Result?.AppId ?? 0);
            }
            // The update matches on contactid, so every email row of the contact gets the app id,
            // not only the default one.
            contactEmailsupdateQuery.Values(contactEmailvalues).Where(Exp.Eq("contactid", contactId));
            await _repository.ExecuteAsync(request, contactEmailsupdateQuery);

            //Update Installedappid for contact Numbers
            var contactNumbersupdateQuery = new Update("bizgazecrm_contactnumbers");
            var contactNumbervalues = new Dictionary<string, object>();

            if (installedAppId != 0)
            {
                contactNumbervalues.Add("installedappid", installedAppId);
            }
            else
            {
                contactNumbervalues.Add("installedappid", ticketGroup.Result?.AppId ?? 0);
            }
            // As with emails, all number rows of the contact are updated.
            contactNumbersupdateQuery.Values(contactNumbervalues).Where(Exp.Eq("contactid", contactId));
            await _repository.ExecuteAsync(request, contactNumbersupdateQuery);

    

            // Only contacts without an installed app are tagged and get their organization row
            // rewritten from the ticket group.
            if (installedAppId == 0L)
            {
                var tagManager = DependencyConfig.Resolve<ITagManager>();

                var tagItem = new TagItem();
                // The contact is tagged only when the group has a nonzero TagId. The group-wise
                // tag save then uses the group's LoBId for the same contact.
                if (ticketGroup.Result != null && ticketGroup.Result.TagId != 0)
                {
                    tagItem.RefId = Convert.ToInt64(contactId);
                    tagItem.TagId = ticketGroup.Result.TagId;

                    await tagManager.SaveTagItemAsync(request, tagItem);


                    //tagWise save
                    await tagManager.SaveGroupWiseTagAsync(request, ticketGroup.Result.LoBId, Convert.ToInt64(contactId));

                }

                // Restricted users are skipped. contactResult.Result is read here, so the contact
                // must be found.
                if (!contactResult.Result.IsRestrictedUser && ticketGroup.Result != null)
                {
                    // The row found by the form's organization id gets the contact id as its
                    // organizationid, along with the group's app and the derived stage.
                    var organizationsupdateQuery = new Update("bizgazecrm_organizations").Value("organizationid", contactId).Value("installedappid", ticketGroup.Result.AppId).Value("stageid", contactstageId).Where(Exp.Eq("organizationid", organizationid,"orgid1"));
                    await _repository.ExecuteAsync(request, organizationsupdateQuery);
                }

            }
            else if (ticketGroup.Result != null)
            {

                // For a contact that already has an installed app, the organization row keyed by
                // the contact id is given the ticket group's app id.
                var organizationsupdateQuery = new Update("bizgazecrm_organizations");

                var orgValues = new Dictionary<string, object>();

                orgValues.Add("installedappid", ticketGroup.Result.AppId);

                organizationsupdateQuery.Values(orgValues).Where(Exp.Eq("organizationid", contactId));
                await _repository.ExecuteAsync(request, organizationsupdateQuery);
            }

            #endregion


            // The response returns the same request object, now carrying PkValue, together with
            // the default primary key value.
            var formActionResponse = new FormActionResponse
            {
                Obj = requestObject as ExpandoObject,
                PkValue = providerObject.DefaultPKValue,
            };

            return ActionResponse<FormActionResponse>.CreateSuccessResponse("Success", formActionResponse);
        }
    }
}
