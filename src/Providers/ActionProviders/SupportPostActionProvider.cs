using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using Bizgaze.CRM.Contacts;
using Bizgaze.CRM.Contacts.Infos;
using Bizgaze.CRM.Contacts.Managers;
using Bizgaze.Support;
using Bizgaze.Support.Infos;
using Bizgaze.Support.Managers;
using Bizgaze.Support.Requests;
using Bitbus.Azref;
using Unibase.Platform.Apps.Infos;
using Unibase.Platform.Apps.Managers;
using Unibase.Platform.Data;
using Unibase.Platform.Forms.Helpers;
using Unibase.Platform.Forms.Infos;
using Unibase.Platform.Forms.Managers;
using Unibase.Platform.Forms.Providers;
using Unibase.Platform.Forms.Requests;
using Unibase.Platform.Keys;
using Unibase.Platform.Managers;
using Unibase.Platform.Membership.Managers;
using Unibase.Platform.Queries;
using Newtonsoft.Json;
using Unibase.Platform.Membership;
using System.Linq.Expressions;
using System.Data.Common;
using TicketIssue = Bizgaze.Support.Requests.TicketIssue;
using Tag = Bizgaze.Support.Infos.Tag;

namespace Welvivia.Providers.ActionProviders
{
    public partial class SupportPostActionProvider : BaseManager, IFormActionProvider
    {
        /// <summary>
        /// Returns the provider's own full type name, so the value follows the class if it is
        /// renamed or moved to another namespace.
        /// </summary>
        public string ControllerClass
        {
            get { return typeof(SupportPostActionProvider).FullName; }
        }

        public string FormActionName
        {
            get { return "Welvivia Support Post Action"; }
        }

        public string Description
        {
            get { return "Welvivia Support Post Action"; }
        }

        public UniqueKey UniqueId
        {
            get
            {
                // The key comes from a shared resource entry, so every instance reports the same
                // identity.
                return Resources.ActionProviders.WelviviaSupportPostActionProvider;
            }
        }

        public int ActionType
        {
            get { return 2; }
        }

        /// <summary>
        /// Acts only when the submitted documents include a ticket whose TicketIssueId is 20. It
        /// then rebuilds that ticket's issues and group tags from the submitted form values and
        /// writes them through UpdateTicketsByTicketGroup. All other cases, including an empty
        /// parameter list, no ticket document or another issue id, fall through to an empty
        /// ActionResponse.
        /// </summary>
        public async Task<ActionResponse<FormActionResponse>> ExecuteAsync(ActionRequest request, object IdValue, ExpandoObject obj, List<DocParameter> docParametersList, long defaultPKValue)
        {

            // Services are resolved from the base manager. supportManager loads the ticket group,
            // while appManager and identityManager supply the installed app and role that are
            // stamped on every issue and tag below.
            var supportManager = GetService<ISupportManager>();

            var appManager = GetService<IAppManager>();
            var contactManager = GetService<IContactManager>();
            var identityManager = GetService<IIdentityManager>();
            var organizationManager = GetService<IOrganizationManager>();

            // An empty list skips all work and goes straight to the default response at the end.
            if (docParametersList.Count > 0)
            {
                // One timestamp is taken here and shared by every issue and tag built in this
                // call, so they all carry the same CreatedDate.
                var dateTime = System.DateTime.Now;

                var dictobj = obj as IDictionary<string, object>;

                // Find returns the first parameter with a matching DocType, or null when none
                // matches.
                var contactDocParameter = docParametersList.Find(x => x.DocType == "bizgazecrm_contacts");
                var contactEmailDocParameter = docParametersList.Find(x => x.DocType == "bizgazecrm_contactemails");
                var contactNumberDocParameter = docParametersList.Find(x => x.DocType == "bizgazecrm_contactnumbers");
                var organizationDocParameter = docParametersList.Find(x => x.DocType == "bizgazecrm_organizations");

                var ticketDocParameter = docParametersList.Find(x => x.DocType == "bizgazesupport_tickets");

                var userBranchDocParameter = docParametersList.Find(x => x.DocType == "bizgazecrm_userbranches");
                var contactAddressDocParameter = docParametersList.Find(x => x.DocType == "bizgazecrm_contactaddress");
                var userRoleDocParameter = docParametersList.Find(x => x.DocType == "unibasepermissions_userroles");

                if (ticketDocParameter != null)
                {
                    IDictionary<string, object> ticketObj = new ExpandoObject();
                    // The ticket document's Resource is read as a dictionary. If TicketIssueId is
                    // present but null, the whole block is skipped.
                    ticketObj = ticketDocParameter.Resource as IDictionary<string, object>;

                    if (ticketObj["TicketIssueId"] != null)
                    {
                        // Convert.ToInt64 accepts both boxed numbers and numeric strings, so 20
                        // and "20" both pass the check below.
                        var ticketIssueId = Convert.ToInt64(ticketObj["TicketIssueId"]);
                        if (ticketIssueId == 20)
                        {
                            var fieldTagManager = GetService<ITagManager>();
                            // A null TicketGroupId or TicketId converts to 0 rather than throwing.
                            var ticketGroupId = Convert.ToInt64(ticketObj["TicketGroupId"]);
                            var ticketId = Convert.ToInt64(ticketObj["TicketId"]);

                            // The filler projects only WireId and GroupName, so other fields of
                            // the returned group are not loaded.
                            var ticketGroup = await supportManager.GetTicketGroupAsync(new SelectRequest()
                            {
                                WireId = ticketGroupId,
                                Fillers = new List<Filler<TicketGroup>>() {
                                new Filler<TicketGroup>()
                                {
                                    Expression = ticketGroup => new
                                    {
                                        ticketGroup.WireId,
                                        ticketGroup.GroupName,


                                    }
                                }
                            }
                            });


                            if (ticketGroup != null)
                            {

                                // Spaces are removed from the first group's name; for example,
                                // "Field Visit" becomes "FieldVisit".
                                var ticketGroupName = ticketGroup.Data[0].GroupName.Replace(" ", "");

                                var stageManager = GetService<IStageManager>();
                                var appManagers = GetService<IAppManager>();
                                var contactManagers = GetService<IContactManager>();
                                var identityManagers = GetService<IIdentityManager>();

                                // Contacts are filtered by WireId equal to the current user id, so
                                // this relies on the user's contact sharing that id. Only the name
                                // fields and WireId are loaded.
                                var contacts = await contactManagers.GetContactsAsync(new SelectRequest()
                                {
                                    Filters = new FilterGroup()
                                    {
                                        Filters = new List<Filter>() { new Filter("WireId", request.CurrentUserId, Operator.Equal) }
                                    },
                                    Fillers = new List<Filler<Contact>>()
                                    {
                                         new Filler<Contact>()
                                         {
                                             Expression=con=> new
                                             {
                                                 con.FirstName,con.WireId,con.LastName
                                             }
                                         }
                                    }
                                });

                                // When no contact matches, control goes to the else branch, which
                                // returns an error for most group ids.
                                if (contacts != null && contacts.Data != null && contacts.Data.Count > 0)
                                {
                                    var contact = contacts.Data.FirstOrDefault();

                                    // The identifier resolved through the AzureUniqueKeyManager
                                    // singleton becomes the AppKey filter for the installed-app
                                    // lookup.
                                    var appId = AzureUniqueKeyManager.GetInstance.GetBizapesaIdentifier(Bizgaze.Support.Resources.Welviviasupport.IdentityKeys.OnPremiseAppKey).Identifier;


                                    //*************************************** Ticket Creation or Updation based on Ticket Group Id*********************************************

                                    var stageData = await stageManager.GetStagesAsync(new SelectRequest()
                                    {
                                        Filters = new FilterGroup()
                                        {
                                            Filters = new List<Filter>() { new Filter("StageName", "Initiated") }
                                        }
                                    });

                                    var stage = stageData.Data.FirstOrDefault();

                                    // Lists the apps installed for the user's role, restricted to
                                    // the AppKey resolved above.
                                    var installedAppsInfo = await appManager.GetInstalledAppsByUserRoleAsync(new SelectRequest()
                                    {
                                        Filters = new FilterGroup()
                                        {
                                            Filters = new List<Filter>() { new Filter("AppKey", appId, Operator.Equal) }
                                        }
                                    });


                                    // The app kept must also have AppKey equal to SupportAppId and
                                    // a lower-cased name that contains the OnPremiseApp
                                    // identifier. Its WireId becomes the SupportSettingId of every
                                    // issue.
                                    var installedApp = installedAppsInfo.Data.Where(x => x.AppKey == Bizgaze.Support.Resources.Constants.SupportAppId.ToString() && x.App.Name.ToLower().Contains(Bizgaze.Support.Resources.Welviviasupport.IdentityKeys.OnPremiseApp.Identifier)).FirstOrDefault();


                                    // Roles named "System" are looked up under the given
                                    // UniqueKey. The first one becomes the UserRoleKey of all
                                    // issues and tags.
                                    var userResponse = await identityManager.GetUserRolesAsync(new SelectRequest()
                                    {
                                        Filters = new FilterGroup()
                                        {
                                            Filters = new List<Filter>() {
                                          new Filter("Name","System")
                                        }
                                        },
                                        UniqueId = new UniqueKey()
                                        {
                                            Identifier = "AndroidApp 32d94aea 27f6 49b6 80c5 e2ab841f66e6"   //pass app unique id
                                        },
                                    });

                                    var role = userResponse.Data.FirstOrDefault();

                                    List<TicketIssue> ticketIssues = new List<TicketIssue>();

                                    List<GroupWiseTag> fieldTags = new List<GroupWiseTag>();

                                    // The ticket carries only its id. Every issue and tag points
                                    // back to this one instance, and UpdateTicketsByTicketGroup
                                    // reads the ticket id through those references.
                                    var ticketnew = new Ticket() { WireId = ticketId };

                                    ticketnew.GroupWiseTags = new List<GroupWiseTag>();

                                    // The whole submitted form, not the ticket document, is
                                    // scanned for issue and tag fields.
                                    var ticketIssueObj = obj as IDictionary<string, object>;

                                    foreach (KeyValuePair<string, object> kvp in ticketIssueObj)
                                    {
                                        // Each key containing "Issue" (case-sensitive) with a
                                        // non-empty value becomes one issue. For example,
                                        // "ScreenIssue" = "No display" gives parent name
                                        // "ScreenIssue" and sub name "No display".
                                        if (kvp.Key.Contains("Issue") && kvp.Value != null)
                                        {
                                            if (!string.IsNullOrEmpty(kvp.Value.ToString()))
                                            {
                                                TicketIssue ticketIssue = new TicketIssue();

                                                // Each issue built here carries the same issue id 20
                                                // that gated this block.
                                                ticketIssue.TicketIssueId = 20;

                                                ticketIssue.TicketIssueParentName = kvp.Key.ToString();

                                                ticketIssue.TicketIssueSubName = kvp.Value.ToString();

                                                ticketIssue.SupportSettingId = installedApp.WireId;

                                                ticketIssue.Ticket = ticketnew;

                                                ticketIssue.UserRoleKey = role.WireId;

                                                ticketIssue.CreatedDate = dateTime;

                                                ticketIssue.IsDeleted = false;

                                                ticketIssue.IsEditable = false;

                                                ticketIssues.Add(ticketIssue);
                                            }
                                        }
                                    }

                                    // A second pass over the same dictionary picks up keys
                                    // containing lowercase "tag". Keys that hold both "Issue" and
                                    // "tag" produce both an issue and a tag.
                                    foreach (KeyValuePair<string, object> kvp in ticketIssueObj)
                                    {
                                        // A tag object is created for every entry but is added
                                        // only when the key and value checks below pass.
                                        GroupWiseTag fieldtag = new GroupWiseTag();
                                        if (kvp.Key.Contains("tag"))
                                        {
                                            if (kvp.Value != null)
                                            {
                                                if (!string.IsNullOrEmpty(kvp.Value.ToString()))
                                                {
                                                    // For these three key families, the group name is
                                                    // not the prefix itself but the form value stored
                                                    // under it. For "tagother_2", the "tagother" field
                                                    // is read and its value, converted to a string,
                                                    // becomes the group name. A key without an
                                                    // underscore reads its own value.
                                                    if (kvp.Key.Contains("tagother") || kvp.Key.Contains("tagbroughtdoorstep") || kvp.Key.Contains("tagpickedbeforedoorstep"))
                                                    {
                                                        fieldtag.GroupName = Convert.ToString(ObjectHelper.GetPropertyValue(ticketIssueObj, kvp.Key.IndexOfCI("_") >= 0 ? kvp.Key.Substring(0, kvp.Key.IndexOfCI("_")) : kvp.Key));
                                                    }
                                                    else
                                                    {
                                                        // The part of the key before the first underscore. For
                                                        // "brand_tag" the group name is "brand". A tag key
                                                        // without an underscore is the group name whole.
                                                        fieldtag.GroupName = kvp.Key.IndexOfCI("_") >= 0 ? kvp.Key.Substring(0, kvp.Key.IndexOfCI("_")) : kvp.Key;
                                                    }
                                                    // The tag value is the raw form value as a string.
                                                    // Role and timestamp match those of the issues.
                                                    fieldtag.Tag = new Tag();
                                                    fieldtag.UserRoleKey = role.WireId;
                                                    fieldtag.CreatedDate = dateTime;
                                                    fieldtag.Ticket = ticketnew;
                                                    fieldtag.Tag.TagValue = Convert.ToString(kvp.Value);
                                                    fieldTags.Add(fieldtag);
                                                }
                                            }
                                        }
                                    }

                                    ticketnew.TicketIssues = ticketIssues;
                                    // The tags are appended to the list created with the ticket,
                                    // so it holds exactly the tags gathered in this call.
                                    ticketnew.GroupWiseTags.AddRange(fieldTags);

                                    // The contact is passed so the ticket row is re-pointed to the
                                    // current user's contact along with the group id.
                                    await UpdateTicketsByTicketGroup(ticketGroupId, ticketnew, contact);
                                }
                                else
                                {
                                    // For group 83, an unmatched contact is not an error, and
                                    // control reaches the empty response at the end.
                                    if (ticketGroupId != 83)
                                    {
                                        var response = new ActionResponse<FormActionResponse>();
                                        response.Data = new FormActionResponse();
                                        response.CreateError("", "Invalid User, Please Login and Update Complete Details to Submit");
                                        return response;
                                    }
                                }
                            }

                        }

                    }


                }
            }

            // An empty response signals success to the caller in every path except the
            // invalid-user error.
            return new ActionResponse<FormActionResponse>();
        }

        //***********************************************************************POST ACTION*********************************************************************/

        public async Task<ActionResponse<FormActionResponse>> ExecuteAsync(ActionRequest request, FormActionProviderObject providerObject)
        {
            // Delegates all work to OnPostAsync and returns its response unchanged.
            return await OnPostAsync(request, providerObject);
        }

        #region CustomMethods

        /// <summary>
        /// Writes in a fixed order. First, an SQL update sets ticketgroupid and contactid on the
        /// row whose ticketid matches. Then each issue is saved through ISupportManager. Finally,
        /// each tag is inserted into the ticket tags table.
        /// </summary>
        private async Task UpdateTicketsByTicketGroup(long ticketGroupId, Ticket ticket, Contact contact)
        {
            // A fresh, empty ActionRequest is used for every write instead of the caller's
            // request.
            var request = new ActionRequest();
            await _repository.ExecuteAsync(request, new Unibase.Data.Sql.Update("bizgazesupport_tickets").Value("ticketgroupid", ticketGroupId).Value("contactid", contact.WireId).Where(Unibase.Data.Expressions.Exp.Eq("ticketid", ticket.WireId)));
            foreach (var issue in ticket.TicketIssues)
            {
                // TicketId is filled from the shared ticket reference immediately before each
                // save.
                issue.TicketId = issue.Ticket.WireId;
                await GetService<ISupportManager>().SaveTicketIssueAsync(request, issue);
            }
            // Each tag is saved as a new entity with an identity key, so tickettagid comes from
            // the database. Only ticketid, groupname, tagvalue and userrolekey are written.
            foreach (var tag in ticket.GroupWiseTags)
                await _repository.SaveAsync(request, new EntityOptions { IsIdentity = true, IsNewEntity = true, TableName = "bizgazesupport_tickettags", PkColumn = "tickettagid" },
                    new Dictionary<string, object> { { "ticketid", tag.Ticket.WireId }, { "groupname", tag.GroupName }, { "tagvalue", tag.Tag.TagValue }, { "userrolekey", tag.UserRoleKey } });
        }
        #endregion


        /// <summary>
        /// Lists the single action key this provider applies to. A new list is built on every read,
        /// so callers may modify it without affecting later reads.
        /// </summary>
        public List<UniqueKey> AppliedApps
        {
            get
            {
                return new List<UniqueKey>() {
                    Bizgaze.Support.Actions.UpdateContactMailAndPhoneNo
                };
            }
        }
    }
}
