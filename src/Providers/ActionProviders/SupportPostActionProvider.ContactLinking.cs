/*
 * Links a contact to a posted support ticket and then gives the contact's user, email, phone,
 * role, branch and organization rows the same installed app id. Record ids come from the form's
 * doc parameters. JSON fields come from the request object's RequestObj. The ticket is first
 * updated with contact, tag, group and coordinates, and its issues are attached. Then the ticket
 * group named by the navigation tag is loaded. Its AppId stands in wherever con_installedappid is
 * zero. Only that zero case also writes stage, series number, default branch and address, and
 * group tags.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using Unibase.Data.Sql;
using Unibase.Data.Expressions;
using Unibase.Dependency;
using Unibase.Platform.Data;
using Unibase.Platform.Managers;
using Unibase.Platform.Forms.Requests;
using Unibase.Platform.Forms.Infos;
using Unibase.Platform.Forms.Providers;
using Unibase.Platform.Forms.Managers;
using Unibase.Platform.Apps.Infos;
using Unibase.Platform.Apps.Managers;
using Bizgaze.Support.Managers;
using Bizgaze.Support.Requests;
using Bizgaze.Support.Infos;
using Bizgaze.CRM.Companies.Managers;
using Bizgaze.CRM.Contacts.Managers;
using Unibase.Platform.Membership.Managers;
using Unibase.Platform.Membership.Requests;
using Unibase.Platform.Common.Managers;
using TicketIssue = Bizgaze.Support.Requests.TicketIssue;

namespace Welvivia.Providers.ActionProviders
{
    /// <summary>
    /// PostSupport Form Action Provider
    /// </summary>
    public partial class SupportPostActionProvider : BaseManager, IFormActionProvider
    {
        /// <summary>
        /// Writes to the database in a fixed order and returns success with request.Entity cast by
        /// "as" to FormActionResponse, which is null when the entity is not of that type. Error
        /// responses are returned only for a short phone number or a missing help setting.
        /// </summary>
        public async Task<ActionResponse<FormActionResponse>> ExecuteActionAsync(ActionRequest request, ActionOption actionOption, List<IDictionary<string, object>> reqParameters, List<IDictionary<string, object>> containerIds, List<DocParameter> docParametersList, DocParameter mailListParameters, Func<SelectRequest, int, Task<bool>> authorizationHandler)
        {
            // This one SelectRequest serves every lookup below. The ticket group filter is later
            // added to it before the group is read.
            var req = SelectRequest.FromRequest(request);

            var supportManager = DependencyConfig.Resolve<ISupportManager>();
            var commonmanager = DependencyConfig.Resolve<ICommonManager>();
            var dbContext = DependencyConfig.Resolve<Unibase.Data.IDbContext>();

            var obj = request.Entity;


            // RequestObj holds con_installedappid, contact_type, unibaseid, the supportmap and
            // navigationtag JSON strings, and optionally issueids.
            var requestObj = obj["RequestObj"] as IDictionary<string, object>;

            // List.Find returns null when no parameter has the doc type. The contact, email, phone
            // and ticket parameters are read without a null check, so the form must supply each of
            // them.
            var contactObj = docParametersList.Find(x => x.DocType == "bizgazecrm_contacts");
            var cId = Convert.ToInt64(contactObj.Parameters["contactid"]);

            var contactEmailObj = docParametersList.Find(x => x.DocType == "bizgazecrm_contactemails");
            var currentContactEmailId = Convert.ToInt64(contactEmailObj.Parameters["contactemailid"]);
            var emailAddress = contactEmailObj.Parameters["emailaddress"].ToString();

            var contactPhoneObj = docParametersList.Find(x => x.DocType == "bizgazecrm_contactnumbers");
            var currentContactPhoneId = Convert.ToInt64(contactPhoneObj.Parameters["contactnumberid"]);
            var phoneNumber = contactPhoneObj.Parameters["phonenumber"].ToString();

            var InstalledAppId = Convert.ToInt64(requestObj["con_installedappid"]);
            var contact_Type = Convert.ToInt64(requestObj["contact_type"]);
            var unibaseId = Convert.ToString(requestObj["unibaseid"]);

            long cAddressId = 0;
            long branchId = 0;
            // The check counts characters, not digits. "98765" (length 5) returns the error before
            // any write, while any ten-character string passes.
            if (contactPhoneObj != null && phoneNumber.Length < 10)
            {
                return ActionResponse<FormActionResponse>.CreateErrorResponse("", "Phone Number should contain 10 digits ");
            }

            long orgId = 0;
            // The organization id is read only when contact_type is not 2. Otherwise orgId stays
            // 0.
            if (contact_Type != 2)
            {
                var organizationParameters = docParametersList.Find(x => x.DocType == "bizgazecrm_organizations");
                orgId = Convert.ToInt64(organizationParameters.Parameters["organizationid"]);

            }
            var ticketDocParameter = docParametersList.Find(x => x.DocType == "bizgazesupport_tickets");

            // supportmap is a JSON array string. Its first element's ToString yields that object's
            // raw JSON, which is parsed again into an ExpandoObject so keys can be read. For
            // example, [{"Latitude":"17.3","Longitude":"78.4"}] gives Latitude "17.3". The
            // coordinates are stored as strings.
            IDictionary<string, dynamic> supportMap = (ExpandoObject)JsonSerializer.Deserialize(((JsonSerializer.Deserialize(requestObj["supportmap"].ToString(), typeof(List<object>)) as List<object>)[0]).ToString(), typeof(ExpandoObject));

            var latitude = supportMap["Latitude"].ToString();
            var longitude = supportMap["Longitude"].ToString();

            // navigationtag uses the same array-of-one-object shape. It supplies TagId,
            // TicketGroupId and, optionally, the IsPortabilityProvider key.
            ExpandoObject tags = (ExpandoObject)JsonSerializer.Deserialize(((JsonSerializer.Deserialize(requestObj["navigationtag"].ToString(), typeof(List<object>)) as List<object>)[0]).ToString(), typeof(ExpandoObject));

            IDictionary<String, dynamic> dicTags = tags;

            var tagId = Convert.ToInt64(dicTags["TagId"].ToString());
            var ticketGroupId = Convert.ToInt64(dicTags["TicketGroupId"].ToString());
            var ticketid = Convert.ToInt64(ticketDocParameter.Parameters["ticketid"]);
            var installedappid = Convert.ToInt64(ticketDocParameter.Parameters["installedappid"]);
            var createdby = Convert.ToInt64(ticketDocParameter.Parameters["createdby"]);

            // The ticket row matched by ticketid receives the contact, tag, group and coordinates
            // before any issue or contact work.
            Unibase.Data.Sql.Update ticketUpdate = new Unibase.Data.Sql.Update("bizgazesupport_tickets");
            var ticketattribute = new Dictionary<string, object>();
            ticketattribute.Add("contactid", Convert.ToInt64(cId));
            ticketattribute.Add("tagid", Convert.ToInt64(tagId));
            ticketattribute.Add("ticketgroupid", ticketGroupId);
            ticketattribute.Add("latitude", latitude);
            ticketattribute.Add("longitude", longitude);
            ticketUpdate.Values(ticketattribute).Where(Exp.Eq("ticketid", ticketid));
            await _repository.ExecuteAsync(request, ticketUpdate);


            // Issues are attached only when the request carries issueids. Both branches reduce
            // them to one pipe-separated id string.
            if (requestObj.ContainsKey("issueids"))
            {
                var issueIds = "";

                // Only the presence of the IsPortabilityProvider key decides the branch. Its value
                // is never read.
                if (dicTags.ContainsKey("IsPortabilityProvider") == false)
                {
                    issueIds = requestObj["issueids"].ToString();
                }
                else
                {
                    // In this case issueids is a JSON array whose first object has an issuename
                    // field holding pipe-separated issue names rather than ids.
                    IDictionary<string, dynamic> issueObjects = (ExpandoObject)JsonSerializer.Deserialize(((JsonSerializer.Deserialize(requestObj["issueids"].ToString(), typeof(List<object>)) as List<object>)[0]).ToString(), typeof(ExpandoObject));

                    var issueNameText = issueObjects["issuename"].ToString();

                    var issueNames = issueNameText.Split('|');
                    foreach (var issueName in issueNames)
                    {
                        if (issueName != "")
                        {
                            var issueResponse = await supportManager.GetIssueAsync(req, issueName);
                            // Each non-empty name is resolved to its id and appended with a
                            // trailing pipe. For example, "Voice|Data|" becomes "4|9|" if those
                            // are the ids found. The empty piece after the last pipe is skipped.
                            issueIds += issueResponse.Result.IssueId + "|";
                        }
                    }
                }

                // Splitting "4| 9|" gives "4", " 9" and "". Trimming turns " 9" into "9", and the
                // empty entry is ignored.
                var issueIdList = issueIds.Split('|');
                foreach (var issue in issueIdList)
                {
                    var issueId = issue.Trim();
                    if (issueId != "")
                    {
                        TicketIssue ticketIssue = new TicketIssue();

                        // A link is inserted only when none exists for this ticket and issue, so
                        // posting the same issues again adds no duplicates.
                        if ((await supportManager.GetTicketIssuesAsync(req, ticketid, Convert.ToInt64(issueId))).Result.Count == 0)
                        {
                            ticketIssue.TicketId = ticketid;
                            ticketIssue.IssueId = Convert.ToInt64(issueId);
                            ticketIssue.InstalledappId = installedappid;
                            await supportManager.SaveTicketIssueAsync(request, ticketIssue);
                        }

                    }
                }
            }

            // The ticket group may not exist. Result can then be null, which is why later reads
            // use ?. and fall back to 0 for the app id.
            var groupFilter = Exp.Eq(TicketGroup.Property.TicketGroupId.ToString(), ticketGroupId);
            req.Filter(groupFilter);
            var checkTicketGroup = await GetSingleAsync<TicketGroup>(req);


            var stageManager = DependencyConfig.Resolve<IStageManager>();
            var appManager = DependencyConfig.Resolve<IAppManager>();
            var contactManager = DependencyConfig.Resolve<IContactManager>();
            var identityManager = DependencyConfig.Resolve<IIdentityManager>();
            var userManager = DependencyConfig.Resolve<Unibase.Platform.Common.Managers.IUserManager>();
            var companyManager = DependencyConfig.Resolve<ICompanyManager>();
            var addressManager = DependencyConfig.Resolve<IAddressManager>();
            var membershipManager = DependencyConfig.Resolve<IMembershipManager>();
            // The contact is loaded here so that IsRestrictedUser can decide the organization
            // update near the end.
            var contactDetails = await contactManager.GetContactAsync(req, cId);
            var StageId = 0L;
            string CIN = "";

            // A stage and series number are derived only when the form has no installed app and
            // the ticket group names one. Otherwise StageId stays 0 and CIN stays empty, and both
            // values are still written below when the form has no installed app.
            if (InstalledAppId == 0 && checkTicketGroup.Result != null && checkTicketGroup.Result.AppId != 0)
            {
                // The group's app leads to its app key. The app key gives a stage status, and that
                // status's name gives the stage in the group's app. If any step yields null,
                // StageId stays 0.
                var InstApp = await appManager.GetInstalledAppAsync(req, checkTicketGroup.Result.AppId);
                var stageStatus = await stageManager.GeStageStatusByAppkeyAsync(req, InstApp.Result.AppKeyId, 3);
                if (stageStatus.Result != null)
                {
                    var stage = await stageManager.GetStageByStageStatusAsync(req, checkTicketGroup.Result.AppId, stageStatus.Result.StageStatusName);
                    if (stage.Result != null)
                    {
                        StageId = stage.Result.StageId;
                    }
                }

                // The series number is generated even when no stage was found, as long as the
                // group names an app.
                CIN = await contactManager.GenerateSeriesAsync(request, checkTicketGroup.Result.AppId);
            }

            // Only when contact_type is 0 does the contact get a branch, an address id and a role
            // before the contact row is written.
            if (contact_Type == 0)
            {
                var userBranch = docParametersList.Find(x => x.DocType == "bizgazecrm_userbranches");
                if (userBranch != null)
                {
                    branchId = Convert.ToInt64(userBranch.Parameters["userbranchid"]);
                }
                else
                {
                    //Fetch the Branch from Help Setting table
                    var helpSettingResponse = await supportManager.GetHelpSettingAsync(req);
                    // Without a help setting there is no branch to assign, so the action stops
                    // here.
                    if (helpSettingResponse.Result == null)
                    {
                        return ActionResponse<FormActionResponse>.CreateErrorResponse("", "To Save Branch for new contact need to Create in HelpSetting App");
                    }
                    branchId = helpSettingResponse.Result.BranchId;

                    // A new user-branch row links the contact id, used as userid, to the help
                    // setting's branch.
                    dynamic userBranchAttributes = new Dictionary<string, object>();
                    userBranchAttributes.Add("userid", cId);
                    userBranchAttributes.Add("branchid", branchId);
                    userBranchAttributes.Add("__Id", 0);
                    userBranchAttributes.Add("__IsNewEntity", true);
                    userBranchAttributes.Add("statusid", 1);
                    userBranchAttributes.Add("ownerid", 0);

                    // Id 0 with IsIdentity and IsNewEntity makes SaveAsync insert a row and let
                    // the database assign userroleid's counterpart, userbranchid.
                    var userbranchoptions = new EntityOptions
                    {
                        Id = 0,
                        IsIdentity = true,
                        IsNewEntity = true,
                        TableName = "bizgazecrm_userbranches",
                        PkColumn = "userbranchid",
                    };

                    await _repository.SaveAsync(request, userbranchoptions, userBranchAttributes);
                }
                //Get Contact Address
                var contactAddress = docParametersList.Find(x => x.DocType == "bizgazecrm_contactaddress");
                // Without an address parameter, cAddressId stays 0, and 0 is what defaultaddressid
                // receives.
                if (contactAddress != null)
                {
                    cAddressId = Convert.ToInt64(contactAddress.Parameters["contactaddressid"]);
                }

                //Get Role
                var userRole = docParametersList.Find(x => x.DocType == "unibasepermissions_userroles");
                var roleId = 0L;
                if (userRole != null)
                {
                    roleId = Convert.ToInt64(userRole.Parameters["userroleid"]);
                }
                else
                {
                    // The help setting is fetched again here because the branch path above may not
                    // have run. Its RoleId becomes the role granted to the contact.
                    var helpSetting = await supportManager.GetHelpSettingAsync(req);
                    if (helpSetting.Result == null)
                    {
                        return ActionResponse<FormActionResponse>.CreateErrorResponse("", "To Save Branch for new contact need to Create in HelpSetting App");
                    }
                    roleId = helpSetting.Result.RoleId;

                    var userRoleRequest = new UserRole()
                    {
                        UserId = cId,
                        RoleId = roleId,
                        IsSysGenerated = true,
                    };
                    // The role is granted through the identity manager. The update that follows
                    // then sets its installed app id.
                    await identityManager.AddRoleToUserAsync(request, userRoleRequest);
                }
                //Update User Role

                var uroleupdate = new Unibase.Data.Sql.Update("unibasepermissions_userroles");
                var userrole = new Dictionary<string, object>();
                userrole.Add("userid", cId);
                // The role row gets the form's installed app id, or else the group's AppId, or 0
                // when there is no group.
                if (InstalledAppId != 0)
                {
                    userrole.Add("installedappid", InstalledAppId);
                }
                else
                {
                    userrole.Add("installedappid", checkTicketGroup.Result?.AppId ?? 0);
                }
                // The row is matched by the userroleid from the form, or else by the contact and
                // the help setting's RoleId granted above.
                uroleupdate.Values(userrole).Where(userRole != null ? Exp.Eq("userroleid", roleId) : Exp.Eq("userid", cId) & Exp.Eq("roleid", roleId));
                await _repository.ExecuteAsync(request, uroleupdate);

            }


            // The contact's default email and number always point at the ids from the form's email
            // and phone parameters.
            Unibase.Data.Sql.Update update = new Unibase.Data.Sql.Update("bizgazecrm_contacts");
            var attribute = new Dictionary<string, object>();
            attribute.Add("defaultemailid", currentContactEmailId);
            attribute.Add("defaultnumberid", currentContactPhoneId);
            if (InstalledAppId != 0)
            {
                attribute.Add("installedappid", InstalledAppId);
            }
            else
            {
                // Stage, series number and, for contact_type 0, default branch and address are
                // written only when the form had no installed app. Otherwise those columns are
                // left untouched.
                attribute.Add("installedappid", checkTicketGroup.Result?.AppId ?? 0);
                attribute.Add("stageid", StageId);
                if (contact_Type == 0)
                {
                    attribute.Add("defaultbranchid", branchId);
                    attribute.Add("defaultaddressid", cAddressId);
                }
                attribute.Add("cin", CIN);
            }
            update.Values(attribute).Where(Exp.Eq("contactid", cId));
            await _repository.ExecuteAsync(request, update);

            Unibase.Data.Sql.Update userUpdate = new Unibase.Data.Sql.Update("unibasecmn_users");
            var userattribute = new Dictionary<string, object>();
            userattribute.Add("phonenumber", phoneNumber);
            userattribute.Add("emailaddress", emailAddress);
            // CIN is written to the user only when no installed app was supplied, as for the
            // contact.
            if (InstalledAppId == 0)
            {
                userattribute.Add("cin", CIN);
            }
            // An existing unibaseid is kept unless it is empty or "0".
            if (!String.IsNullOrEmpty(unibaseId) && unibaseId != "0")
            {
                userattribute.Add("unibaseid", unibaseId);
            }
            else
            {
                // Removing the hyphens turns the 36-character GUID text into 32 hexadecimal
                // characters.
                Guid unibaseguid = Guid.NewGuid();
                string unibaseGUID = unibaseguid.ToString();
                unibaseGUID = unibaseGUID.Replace("-", "");//Replacing with empty space    
                userattribute.Add("unibaseid", unibaseGUID);
            }

            if (InstalledAppId != 0)
            {
                userattribute.Add("installedappid", InstalledAppId);
            }
            else
            {
                userattribute.Add("installedappid", checkTicketGroup.Result?.AppId ?? 0);
            }
            userUpdate.Values(userattribute).Where(Exp.Eq("userid", cId));
            await _repository.ExecuteAsync(request, userUpdate);

            // Every email row of the contact gets the installed app id, not only the default one.
            Unibase.Data.Sql.Update emailUpdate = new Unibase.Data.Sql.Update("bizgazecrm_contactemails");
            var emailValues = new Dictionary<string, object>();


            if (InstalledAppId != 0)
            {
                emailValues.Add("installedappid", InstalledAppId);
            }
            else
            {
                emailValues.Add("installedappid", checkTicketGroup.Result?.AppId ?? 0);
            }
            emailUpdate.Values(emailValues).Where(Exp.Eq("contactid", cId));
            await _repository.ExecuteAsync(request, emailUpdate);

            // Likewise, every phone number row of the contact gets the same installed app id.
            Unibase.Data.Sql.Update numberUpdate = new Unibase.Data.Sql.Update("bizgazecrm_contactnumbers");
            var numberValues = new Dictionary<string, object>();


            if (InstalledAppId != 0)
            {
                numberValues.Add("installedappid", InstalledAppId);
            }
            else
            {
                numberValues.Add("installedappid", checkTicketGroup.Result?.AppId ?? 0);
            }
            numberUpdate.Values(numberValues).Where(Exp.Eq("contactid", cId));
            await _repository.ExecuteAsync(request, numberUpdate);

            // Group tags and the organization update with stage apply only when the form supplied
            // no installed app.
            if (InstalledAppId == 0)
            {
                //Group Tags
                var tagMasterManager = DependencyConfig.Resolve<Unibase.Platform.Forms.Managers.ITagManager>();
                var tagitem = new TagItem();
                // The contact receives the group's tag, and group-wise tags are then saved for the
                // group's LoBId. This happens only when the group has a non-zero TagId.
                if (checkTicketGroup.Result != null && checkTicketGroup.Result.TagId != 0)
                {
                    tagitem.RefId = Convert.ToInt64(cId);
                    tagitem.TagId = checkTicketGroup.Result.TagId;

                    await tagMasterManager.SaveTagItemAsync(request, tagitem);

                    await tagMasterManager.SaveGroupWiseTagAsync(request, checkTicketGroup.Result.LoBId, Convert.ToInt64(cId));

                }


                //Update OrgInfo
                if (!contactDetails.Result.IsRestrictedUser && checkTicketGroup.Result != null)
                {
                    var orgupdate = new Unibase.Data.Sql.Update("bizgazecrm_organizations")
                        .Value("organizationid", cId)
                        .Value("installedappid", checkTicketGroup.Result.AppId)
                        .Value("stageid", StageId)
                        .Where(Exp.Eq("organizationid", orgId, "orgid1"));
                    await _repository.ExecuteAsync(request, orgupdate);
                }
            }
            else
            {
                // With an installed app supplied, only the organization row whose id equals the
                // contact id gets the group's app id, and only when a group was found.
                if (checkTicketGroup.Result != null)
                {
                    Unibase.Data.Sql.Update orgupdates = new Unibase.Data.Sql.Update("bizgazecrm_organizations");
                    var orgattribute = new Dictionary<string, object>();
                    orgattribute.Add("installedappid", checkTicketGroup.Result.AppId);
                    orgupdates.Values(orgattribute).Where(Exp.Eq("organizationid", cId));
                    await _repository.ExecuteAsync(request, orgupdates);
                }
            }

            // Success is returned only after every write above has been awaited in order.
            return ActionResponse<FormActionResponse>.CreateSuccessResponse("Success", obj as FormActionResponse);

        }
    }
}
