/*
 * Runs follow-up work for support tickets once a ticket form action completes. It reads ticket and
 * contact values from the posted document parameters, resolves the ticket's queue (ticket group),
 * starts the matching ticket issues, and sends contact details to a contact-update action. Both
 * ExecuteAsync overloads take the same path: read the ticket values, look up the group by ID,
 * reroute through a category group when type and category are set, then start issues filtered by
 * impact. They differ in which keys they read, which filters they apply and what they add
 * afterwards. Nested action results are merged into one ActionResponse by joining Message texts
 * and appending diagnostics to Additional as a string. The first overload runs its queue lookup in
 * every action state; everything else waits for ActionState.Completed.
 */
using Bizgaze.CRM.Contacts.Managers;
using Bizgaze.Support;
using Bizgaze.Support.Infos;
using Bizgaze.Support.Managers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using Unibase.Platform.Apps.Infos;
using Unibase.Platform.Apps.Managers;
using Unibase.Platform.Data;
using Unibase.Platform.Forms;
using Unibase.Platform.Forms.Infos;
using Unibase.Platform.Forms.Managers;
using Unibase.Platform.Forms.Providers;
using Unibase.Platform.Forms.Requests;
using Unibase.Platform.Keys;
using Unibase.Platform.Managers;
using Unibase.Platform.Membership.Managers;

namespace Welvivia.Providers.ActionProviders
{
    public partial class SupportPreActionProvider : BaseManager, IFormActionProvider
    {
        /// <summary>
        /// Equals this class's namespace-qualified type name.
        /// </summary>
        public string ControllerClass => "Welvivia.Providers.ActionProviders.SupportPreActionProvider";

        public string FormActionName => "Welvivia Support Pre Action";

        public string Description => "Welvivia Support Pre Action";

        /// <summary>
        /// Key under which this provider is registered, taken from the shared Resources table.
        /// </summary>
        public UniqueKey UniqueId => Resources.ActionProviders.WelviviaSupportPreActionProvider;

        public int ActionType => 1;

        /// <summary>
        /// Entry point used when the caller supplies raw document parameters and form values. In
        /// every state it extracts ticket and contact values and resolves the queue. On Completed
        /// it updates the contact, starts ticket issues, inserts an SMS/email record, and folds all
        /// nested responses into one reply. obj is the form values object reused as the base of the
        /// contact-update payload.
        /// </summary>
        public async Task<ActionResponse<FormActionResponse>> ExecuteAsync(ActionRequest request, object IdValue, ExpandoObject obj, List<DocParameter> docParametersList, long defaultPKValue)
        {
            var selectRequest = new SelectRequest()
            {
                PageSize = 0
            };

            ISupportManager supportManager = null;
            // The support manager is bound to the requesting user, so every group, category-group
            // and issue lookup below runs as that user.
            supportManager = (ISupportManager)GetService<ISupportManager>()?.WithUser(request.Context.AuthToken.UserId);
            IDictionary<string, object> tkobj = null;
            IDictionary<string, object> cnobj = null;
            // Each local starts at 0 or "" meaning "not supplied". Every later branch tests these
            // values against 0, so a missing document or key simply switches that step off.
            long org_id = 0;
            long contactid = 0;
            string contact_name = "";
            long branch_id = 0;
            long ticket_id = 0;
            string ticket_no = "";
            long ticket_priority = 0;
            long ticket_createdby = 0;
            string ticket_subject = "";
            long ticket_status = 0;
            long ticket_group = 0;
            IDictionary<string, object> dockobj = null;
            object doc_values = null;
            long TicketCategory = 0;
            long TicketType = 0;
            long TicketImpact = 0;
            // With no document parameters every ID stays 0. Each later step that needs a ticket ID
            // is skipped, and a Completed call ends with an empty message.
            if (docParametersList != null)
            {

                // Parameters are bucketed by DocType, and only the first entry of each bucket is
                // read below.
                var contact = docParametersList.Where(x => x.DocType == "bizgazecrm_contacts").ToList();
                var contactMail = docParametersList.Where(x => x.DocType == "bizgazecrm_contactemails").ToList();
                var contactPhone = docParametersList.Where(x => x.DocType == "bizgazecrm_contactnumbers").ToList();
                var org = docParametersList.Where(x => x.DocType == "bizgazecrm_organizations").ToList();
                var ticket = docParametersList.Where(x => x.DocType == "bizgazesupport_tickets").ToList();
                var branch = docParametersList.Where(x => x.DocType == "bizgazecrm_userbranches").ToList();
                var address = docParametersList.Where(x => x.DocType == "bizgazecrm_contactaddress").ToList();
                var doc = docParametersList.Where(x => x.DocType == "unibasepermissions_userroles").ToList();
                if (ticket.Any())
                {
                    tkobj = ticket.FirstOrDefault().ObjectValue;
                    // The ticket ID is matched on the exact key "id", ignoring case.
                    // FirstOrDefault on a dictionary with no match yields a pair whose Value is
                    // null, and Convert.ToInt64(null) returns 0, so a missing key reads as 0.
                    ticket_id = Convert.ToInt64(tkobj.FirstOrDefault(x => x.Key.ToLower() == "id").Value);
                    // The remaining fields are matched by substring: the first key, in dictionary
                    // order, whose lower-cased name contains the text wins. For example,
                    // "TicketPriority" satisfies "priority". A missing string key yields null here
                    // rather than "".
                    ticket_subject = (string)tkobj.FirstOrDefault(x => x.Key.ToLower().Contains("subject".ToLower())).Value;
                    ticket_no = (string)tkobj.FirstOrDefault(x => x.Key.ToLower().Contains("caseno".ToLower())).Value;
                    ticket_priority = Convert.ToInt64(tkobj.FirstOrDefault(x => x.Key.ToLower().Contains("priority".ToLower())).Value);
                    ticket_createdby = Convert.ToInt64(tkobj.FirstOrDefault(x => x.Key.ToLower().Contains("createdby".ToLower())).Value);
                    TicketCategory = Convert.ToInt64(tkobj.FirstOrDefault(x => x.Key.ToLower().Contains("ticketCategory".ToLower())).Value);
                    TicketType = Convert.ToInt64(tkobj.FirstOrDefault(x => x.Key.ToLower().Contains("ticketType".ToLower())).Value);
                    TicketImpact = Convert.ToInt64(tkobj.FirstOrDefault(x => x.Key.ToLower().Contains("ticketImpact".ToLower())).Value);
                    // The contact ID is read from the key containing "email". Convert.ToInt64
                    // throws on a non-numeric string, so that field must carry the numeric contact
                    // ID, not an address.
                    contactid = Convert.ToInt64(tkobj.FirstOrDefault(x => x.Key.ToLower().Contains("email".ToLower())).Value);
                    ticket_status = Convert.ToInt64(tkobj.FirstOrDefault(x => x.Key.ToLower().Contains("stage".ToLower())).Value);
                    // Any key containing "queue" can match here, including "emptyQueue" if it
                    // comes first in the dictionary.
                    ticket_group = Convert.ToInt64(tkobj.FirstOrDefault(x => x.Key.ToLower().Contains("queue".ToLower())).Value);
                }
                if (doc.Any())
                {
                    // The user-roles document is kept in doc_values only when its value dictionary
                    // holds at least one entry.
                    dockobj = doc.FirstOrDefault().ObjectValue;
                    if (dockobj.Any())
                    {
                        doc_values = (object)dockobj;
                    }
                }
                // The contact document is read after the ticket, so its exact "id" key overrides
                // the contact ID taken from the ticket. For example, a ticket email value of 40
                // and a contact id of 41 leave contactid at 41.
                if (contact.Any())
                {
                    cnobj = contact.FirstOrDefault().ObjectValue;
                    org_id = Convert.ToInt64(cnobj.FirstOrDefault(x => x.Key.ToLower().Contains("organization".ToLower())).Value);
                    // branch_id comes only from the contact document. Without one it stays 0, and
                    // the SMS/email record further down is never written.
                    branch_id = Convert.ToInt64(cnobj.FirstOrDefault(x => x.Key.ToLower().Contains("branch".ToLower())).Value);
                    contactid = Convert.ToInt64(cnobj.FirstOrDefault(x => x.Key.ToLower() == ("id")).Value);
                    // The display name is read only in the Beginning state.
                    if (request.ActionState == ActionState.Beginning)
                    {
                        contact_name = (string)cnobj.FirstOrDefault(x => x.Key.ToLower() == ("displayname")).Value;
                    }
                }
            }
            ActionResponse IsResult = null;
            // This lookup is not gated on Completed, so the "emptyQueue" write below also happens
            // on Beginning calls.
            if (ticket_group != 0)
            {
                var ticketGroups = await supportManager.SelectTicketGroupsAsync(new SelectRequest()
                {
                    PageSize = 0,
                    Filters = new List<FilterExpression>()
                    {
                        new FilterExpression() {
                            FieldName="ID",
                            FilterValue=ticket_group,
                            FilterOperator=FilterConstants.EqualTo
                        }
                    }
                });
                if (ticketGroups.Result.Any())
                {
                    var ticketGroup = ticketGroups.Result.FirstOrDefault();
                    // "emptyQueue" is overwritten only when the ticket values already contain that
                    // exact key; the key is never added.
                    if (tkobj != null && tkobj.Keys.Any(x => x == "emptyQueue"))
                    {
                        tkobj["emptyQueue"] = ticketGroup.QueueType;
                    }
                    // Queues of type "queueUser" or "category" stand for a parent group. For
                    // example, group 12 of type "category" with Group 4 becomes ticket_group 4,
                    // and a null Group becomes 0, the same value used for "no group".
                    if (ticketGroup.QueueType == "queueUser" || ticketGroup.QueueType == "category")
                    {
                        ticket_group = ticketGroup.Group ?? 0;
                    }
                }
            }
            // The contact update runs only after completion and only for a known ticket. If
            // contactid is still 0, the lookup is made with ID 0.
            if (ticket_id != 0 && request.ActionState == ActionState.Completed)
            {

                var contacts = await GetService<IContactManager>()
                    .SelectContactsAsync(new SelectRequest
                    {
                        PageSize = 0,
                        Filters = new List<FilterExpression>()
                    {
                        new FilterExpression() {
                            FieldName="ID",
                            FilterValue=contactid,
                            FilterOperator= FilterConstants.EqualTo
                        }
                    }
                    });
                if (contacts.Result.Any())
                {
                    var ls = contacts.Result.ToList();
                    // The payload starts from a new ExpandoObject filled from obj via
                    // AddProperties, then gains the "empty…" fields. IDictionary.Add on an
                    // ExpandoObject throws for an existing key, so obj must not already hold any
                    // of these names.
                    cnobj = new ExpandoObject()
                    {
                    }.AddProperties(obj);
                    // ls[0] is the first contact returned for the ID filter.
                    cnobj.Add("emptyName", ls[0].DisplayName);
                    cnobj.Add("emptyOrganization", ls[0].EmptyOrganization);
                    cnobj.Add("emptyOwner", ls[0].EmptyOwner);
                    cnobj.Add("emptyTicket", ticket_id);
                    cnobj.Add("emptyEmail", ls[0].ContactEmails);
                    cnobj.Add("emptyPhone", ls[0].ContactNumbers);
                }
                // When no contact was found, cnobj is still the contact document's own values, or
                // null when none was posted, and is sent as it is. IsResult keeps this response,
                // and it later receives the diagnostics and SMS messages.
                IsResult = await GetService<IContactManager>()
                    .ExecuteContactActionAsync(new ActionRequest
                    {
                        AppId = Bizgaze.CRM.Resources.Apps.Contacts,
                        UniqueId = Resources.ActionProviders.CRMUpdateContactMailNoActionProvider,
                        ActionState = ActionState.Beginning,
                        Context = request.Context,
                        Parameters = new ActionParameters
                        {
                            FormValues = cnobj,
                            AppMode = AppMode.Edit
                        }
                    }, Convert.ToInt64(contactid));
            }
            if (request.ActionState == ActionState.Completed)
            {
                // ticket_group may by now be the parent group from the queue-type step, or 0.
                var ticketGroups = await supportManager.SelectTicketGroupsAsync(new SelectRequest()
                {
                    PageSize = 0,
                    Filters = new List<FilterExpression>()
                    {
                        new FilterExpression() {
                            FieldName="ID",
                            FilterValue=ticket_group,
                            FilterOperator=FilterConstants.EqualTo
                        }
                    }
                });
                if (ticketGroups.Result.Any())
                {
                    // The filter is by ID, so a match on this name means the ticket's own group is
                    // the bot issue queue. Clearing type and category sends the flow into the
                    // impact-and-status issue branch below.
                    var routingGroup = ticketGroups.Result.Where(x => x.Name == "BOT: Issue Queue").FirstOrDefault();
                    if (routingGroup != null)
                    {
                        TicketType = 0;
                        TicketCategory = 0;

                    }
                    else if (TicketType != 0 && TicketCategory != 0)
                    {
                        // Type and category are mapped to a category group, which is looked up by
                        // its ID.
                        var res = await supportManager.SelectCategoryGroupsAsync(
                      new SelectRequest()
                      {
                          PageSize = 0,
                          Filters = new List<FilterExpression>() {
                            new FilterExpression()
                            {
                                FieldName="Type",
                                FilterValue=TicketType,
                                ConjunctionType=ConjunctionConstants.And,
                                FilterOperator=FilterConstants.EqualTo
                            },
                            new FilterExpression()
                            {
                                FieldName="Category",
                                FilterValue=TicketCategory,
                                ConjunctionType=ConjunctionConstants.And,
                                FilterOperator=FilterConstants.EqualTo
                            }
                          }
                      });
                        // The first matching category group decides the routing: its Group value
                        // is looked up as a ticket group.
                        if (res.Result.Any())
                        {
                            routingGroup = (await supportManager.SelectTicketGroupsAsync(new SelectRequest()
                            {
                                PageSize = 0,
                                Filters = new List<FilterExpression>() { new FilterExpression() { FieldName = "ID", FilterValue = res.Result.FirstOrDefault().Group, FilterOperator = FilterConstants.EqualTo } }
                            })).Result.FirstOrDefault();
                        }
                        // Rerouting happens only if the target group has users. It then clears
                        // type and category, so issues are chosen by impact and status alone. If
                        // the group has no users, type and category stay set and the four-filter
                        // branch is used instead.
                        if (routingGroup != null && routingGroup.Users != null && routingGroup.Users.Any())
                        {
                            ticket_group = routingGroup.ID;
                            TicketType = 0;
                            TicketCategory = 0;
                        }
                    }
                }
                // Reached when type and category are both 0, either as read or after rerouting.
                // For example, impact 3, status 7 and ticket 55 select every issue with
                // TicketImpactID 3 and StageStatusID 7.
                if (TicketImpact != 0 && ticket_status != 0 && ticket_id != 0 && TicketType == 0 && TicketCategory == 0)
                {

                    var ticket_issueResult = await supportManager.SelectTicketIssuesAsync(new SelectRequest()
                    {
                        PageSize = 0,
                        Filters = new List<FilterExpression>()
                        {
                        new FilterExpression() {
                            FieldName="TicketImpactID",
                            FilterValue=TicketImpact,
                             ConjunctionType=ConjunctionConstants.And,
                            FilterOperator=FilterConstants.EqualTo
                        },
                        new FilterExpression() {
                            FieldName="StageStatusID",
                            FilterValue=ticket_status,
                            ConjunctionType=ConjunctionConstants.And,
                            FilterOperator=FilterConstants.EqualTo
                        }
                        }
                    });
                    if (ticket_issueResult.Result.Any())
                    {
                        // Each matching issue is started separately in the Beginning state, keyed
                        // by the ticket ID.
                        foreach (var tik in ticket_issueResult.Result)
                        {
                            // ID and TicketIssueID both carry the issue's own ID; TicketID ties
                            // the started issue to this ticket.
                            var issueStart = await supportManager.ExecuteUserRoleActionAsync(new ActionRequest
                            {
                                AppId = Resources.Apps.WelviviaConfiguration,
                                UniqueId = Resources.ActionProviders.StartTicketIssueActionProvider,
                                Context = request.Context,
                                ActionState = ActionState.Beginning,
                                Parameters = new ActionParameters()
                                {
                                    FormValues = new TicketIssue()
                                    {
                                        TicketID = ticket_id,
                                        ID = tik.ID,
                                        TicketIssueID = tik.ID,
                                        ProblemDescriptionID = tik.ProblemDescriptionID
                                    }
                                }
                            }, Convert.ToInt64(ticket_id));
                            // Only a TicketIssue result with a non-empty DiagnosticsMessage
                            // contributes. IsResult is set here because this branch also requires
                            // a ticket ID on Completed, which already ran the contact action.
                            if (issueStart.Additional != null && issueStart.Additional is TicketIssue mag && !String.IsNullOrEmpty(mag.DiagnosticsMessage))
                            {
                                if (IsResult.Additional == null)
                                    IsResult.Additional = "";
                                // Messages are joined with no separator, so "A" then "B" gives
                                // "AB".
                                IsResult.Additional += mag.DiagnosticsMessage;

                            }
                        }
                    }




                }
                else if (TicketType != 0 && TicketCategory != 0 && TicketImpact != 0 && ticket_status != 0 && ticket_id != 0)
                {

                    // Used when type, category, impact, status and ticket are all non-zero after
                    // routing. Issues must match all four IDs at once.
                    var ticket_issueResult = await supportManager.SelectTicketIssuesAsync(new SelectRequest()
                    {
                        PageSize = 0,
                        Filters = new List<FilterExpression>()
                        {
                        new FilterExpression() {
                            FieldName="TicketImpactID",
                            FilterValue=TicketImpact,
                             ConjunctionType=ConjunctionConstants.And,
                            FilterOperator=FilterConstants.EqualTo
                        },
                        new FilterExpression() {
                            FieldName="StageStatusID",
                            FilterValue=ticket_status,
                            ConjunctionType=ConjunctionConstants.And,
                            FilterOperator=FilterConstants.EqualTo
                        },
                        new FilterExpression() {
                            FieldName="TicketTypeID",
                            FilterValue=TicketType,
                            ConjunctionType=ConjunctionConstants.And,
                            FilterOperator=FilterConstants.EqualTo
                        },
                        new FilterExpression() {
                            FieldName="TicketCategoryID",
                            FilterValue=TicketCategory,
                            ConjunctionType=ConjunctionConstants.And,
                            FilterOperator=FilterConstants.EqualTo
                        }
                        }
                    });
                    if (ticket_issueResult.Result.Any())
                    {
                        foreach (var tik in ticket_issueResult.Result)
                        {
                            var issueStart = await supportManager.ExecuteUserRoleActionAsync(new ActionRequest
                            {
                                AppId = Resources.Apps.WelviviaConfiguration,
                                UniqueId = Resources.ActionProviders.StartTicketIssueActionProvider,
                                Context = request.Context,
                                ActionState = ActionState.Beginning,
                                Parameters = new ActionParameters()
                                {
                                    FormValues = new TicketIssue()
                                    {
                                        TicketID = ticket_id,
                                        ID = tik.ID,
                                        TicketIssueID = tik.ID,
                                        ProblemDescriptionID = tik.ProblemDescriptionID
                                    }
                                }
                            }, Convert.ToInt64(ticket_id));
                            if (issueStart.Additional != null && issueStart.Additional is TicketIssue mag && !String.IsNullOrEmpty(mag.DiagnosticsMessage))
                            {
                                if (IsResult.Additional == null)
                                    IsResult.Additional = "";
                                // Diagnostics accumulate in IsResult.Additional exactly as in the
                                // other branch.
                                IsResult.Additional += mag.DiagnosticsMessage;

                            }
                        }
                    }




                }

                // An SMS/email record needs the ticket, the contact and a branch. The branch is
                // known only when a contact document was posted.
                if (ticket_id != 0 && contactid != 0 && branch_id != 0)
                {
                    // isSms is passed as false, so the record is written as an email record.
                    var mm = await InsertSMSEmailRecord(ticket_id, contactid, false, request.Context, ticket_priority, ticket_createdby);
                    if (mm == null)
                    {
                        // A null save result is replaced by an empty message, so the merge below
                        // never reads a null response.
                        mm = new ActionResponse() { Message = "" };
                    }
                    if (IsResult == null)
                    {
                        IsResult = mm;
                    }
                    else
                    {
                        // The save's message is appended to the contact-update message without a
                        // separator.
                        IsResult.Message += mm.Message;
                    }


                }
                if (IsResult != null)
                {
                    // Message choice: a non-empty IsResult.Message is used. Otherwise a Success
                    // status gets the fixed completion text, and any other status keeps its empty
                    // or null message. The top-level and Result messages use the same rule.
                    return new ActionResponse<FormActionResponse>()
                    {
                        Status = IsResult.Status,
                        Message = !String.IsNullOrEmpty(IsResult.Message) ? IsResult.Message : (IsResult.Status == ResponseStatus.Success ? "Ticket Support Pre Action Sucessfully Done" : IsResult.Message),
                        Result = new FormActionResponse()
                        {
                            Message = !String.IsNullOrEmpty(IsResult.Message) ? IsResult.Message : (IsResult.Status == ResponseStatus.Success ? "Ticket Support Pre Action Sucessfully Done" : IsResult.Message)
                        },
                        Additional = IsResult.Additional
                    };

                }
                else
                {
                    // Completed, but no nested action produced a response, so Status keeps its
                    // default value.
                    return new ActionResponse<FormActionResponse>()
                    {
                        Result = new FormActionResponse()
                        {
                            Message = ""

                        }

                    };
                }

            }
            else
            {
                // States other than Completed return an empty message without setting Status.
                return new ActionResponse<FormActionResponse>()
                {
                    Result = new FormActionResponse()
                    {
                        Message = ""

                    }

                };
            }

        }

        /// <summary>
        /// Inserts one row into bizgazesupport_smsemailrecords through the inherited _repository
        /// and returns the repository's response unchanged.
        /// </summary>
        private async Task<ActionResponse> InsertSMSEmailRecord(long ticketId, long contactId, bool isSms, RequestContext context, long priorityId, long createdBy)
        {
            // The dictionary keys are the column names written for the new row.
            var values = new Dictionary<string, object> { { "ticketid", ticketId }, { "contactid", contactId }, { "issms", isSms }, { "priorityid", priorityId }, { "createdby", createdBy } };
            // IsNewEntity makes this an insert, and IsIdentity lets the database generate the
            // recordid key.
            return await _repository.SaveAsync(new ActionRequest { Context = context }, new EntityOptions { IsIdentity = true, IsNewEntity = true, TableName = "bizgazesupport_smsemailrecords", PkColumn = "recordid" }, values);
        }

        /// <summary>
        /// Entry point used with a FormActionProviderObject. It does nothing outside Completed. It
        /// reads only the ticket document, resolves the queue down to its parent, starts issues,
        /// runs knowledge mapping, and updates the contact. Results accumulate in mm and are
        /// returned from it.
        /// </summary>
        public async Task<ActionResponse<FormActionResponse>> ExecuteAsync(ActionRequest request, FormActionProviderObject providerObject)
        {
            var supportManager = (ISupportManager)GetService<ISupportManager>()?.WithUser(request.Context.AuthToken.UserId);
            // Only a completed action triggers any lookups or nested actions.
            if (request.ActionState == ActionState.Completed)
            {

                long ticket_id = 0;
                long ticket_createdby = 0;
                long TicketCategory = 0;
                long TicketType = 0;
                long TicketImpact = 0;

                long ticket_group = 0;

                // mm collects results. Its Message starts as "", and Additional stays null until
                // the first append.
                var mm = new ActionResponse() { Message = "" };

                // Only the ticket document is read here; contact and branch values are not taken
                // from the parameters.
                var val = providerObject.DocParameters.Where(x => x.DocType == "bizgazesupport_tickets").ToList();
                IDictionary<string, object> tkobj = null;
                IDictionary<string, object> cnobj = null;
                long org_id = 0;
                long contactid = 0;
                long branch_id = 0;
                if (val.Any())
                {

                    tkobj = val.FirstOrDefault().ObjectValue;
                    // Unlike the other overload, the ticket ID comes from the first key containing
                    // "ticketid", not from an exact "id" key.
                    ticket_id = Convert.ToInt64(tkobj.FirstOrDefault(x => x.Key.ToLower().Contains("ticketId".ToLower())).Value);
                    ticket_createdby = Convert.ToInt64(tkobj.FirstOrDefault(x => x.Key.ToLower().Contains("createdby".ToLower())).Value);

                    TicketCategory = Convert.ToInt64(tkobj.FirstOrDefault(x => x.Key.ToLower().Contains("ticketCategory".ToLower())).Value);
                    TicketType = Convert.ToInt64(tkobj.FirstOrDefault(x => x.Key.ToLower().Contains("ticketType".ToLower())).Value);
                    TicketImpact = Convert.ToInt64(tkobj.FirstOrDefault(x => x.Key.ToLower().Contains("ticketImpact".ToLower())).Value);
                    // As in the other overload, the contact ID is the numeric value under the key
                    // containing "email".
                    contactid = Convert.ToInt64(tkobj.FirstOrDefault(x => x.Key.ToLower().Contains("email".ToLower())).Value);

                    // The queue label key is preferred. If it is missing or 0, the first key
                    // containing "queue" is tried instead.
                    ticket_group = Convert.ToInt64(tkobj.FirstOrDefault(x => x.Key.ToLower().Contains("QueueLabel".ToLower())).Value);
                    if (ticket_group == 0)
                    {
                        ticket_group = Convert.ToInt64(tkobj.FirstOrDefault(x => x.Key.ToLower().Contains("queue".ToLower())).Value);
                    }
                }
                if (ticket_group != 0)
                {
                    var ticketGroups = await supportManager.SelectTicketGroupsAsync(new SelectRequest()
                    {
                        PageSize = 0,
                        Filters = new List<FilterExpression>()
                    {
                        new FilterExpression() {
                            FieldName="ID",
                            FilterValue=ticket_group,
                            FilterOperator=FilterConstants.EqualTo
                        }
                    }
                    });
                    if (ticketGroups.Result.Any())
                    {
                        var ticketGroup = ticketGroups.Result.FirstOrDefault();
                        // "emptyQueue" first receives the ticket's own group type. For queueUser
                        // and category groups it may be replaced by the parent's type below.
                        if (tkobj != null && tkobj.Keys.Any(x => x == "emptyQueue"))
                        {
                            tkobj["emptyQueue"] = ticketGroup.QueueType;
                        }
                        if (ticketGroup.QueueType == "queueUser" || ticketGroup.QueueType == "category")
                        {

                            // For example, group 12 with Group 4 makes ticket_group 4, while a
                            // null Group makes it 0 and skips the routing block below.
                            ticket_group = ticketGroup.Group ?? 0;
                            // For "queueUser" and "category" queues, "emptyQueue" is replaced by
                            // the parent group's queue type, the parent being looked up by its ID.
                            var parentGroup = (await supportManager.SelectTicketGroupsAsync(new SelectRequest()
                            {
                                PageSize = 0,
                                Filters = new List<FilterExpression>() { new FilterExpression() { FieldName = "ID", FilterValue = ticketGroup.Group, FilterOperator = FilterConstants.EqualTo } }
                            })).Result.FirstOrDefault();
                            // If the parent group does not exist, "emptyQueue" keeps the child
                            // group's queue type.
                            if (parentGroup != null)
                            {
                                if (tkobj != null && tkobj.Keys.Any(x => x == "emptyQueue"))
                                {
                                    tkobj["emptyQueue"] = parentGroup.QueueType;
                                }
                            }
                        }
                    }

                }
                // Unlike the other overload, routing is attempted only when a group ID is known.
                if (ticket_group != 0)
                {
                    var ticketGroups = await supportManager.SelectTicketGroupsAsync(new SelectRequest()
                    {
                        PageSize = 0,
                        Filters = new List<FilterExpression>()
                        {
                        new FilterExpression() {
                            FieldName="ID",
                            FilterValue=ticket_group,
                            FilterOperator=FilterConstants.EqualTo
                        }
                        }
                    });
                    if (ticketGroups.Result.Any())
                    {
                        // Same rule as in the other overload: the bot issue queue clears type and
                        // category, so issues are chosen by impact alone.
                        var routingGroup = ticketGroups.Result.Where(x => x.Name == "BOT: Issue Queue").FirstOrDefault();
                        if (routingGroup != null)
                        {
                            TicketType = 0;
                            TicketCategory = 0;

                        }
                        else if (TicketType != 0 && TicketCategory != 0)
                        {
                            // Type and category are mapped to a category group, whose Group is
                            // then looked up as a ticket group.
                            var res = await supportManager.SelectCategoryGroupsAsync(
                          new SelectRequest()
                          {
                              PageSize = 0,
                              Filters = new List<FilterExpression>() {
                            new FilterExpression()
                            {
                                FieldName="Type",
                                FilterValue=TicketType,
                                ConjunctionType=ConjunctionConstants.And,
                                FilterOperator=FilterConstants.EqualTo
                            },
                            new FilterExpression()
                            {
                                FieldName="Category",
                                FilterValue=TicketCategory,
                                ConjunctionType=ConjunctionConstants.And,
                                FilterOperator=FilterConstants.EqualTo
                            }
                              }
                          });
                            if (res.Result.Any())
                            {
                                routingGroup = (await supportManager.SelectTicketGroupsAsync(new SelectRequest()
                                {
                                    PageSize = 0,
                                    Filters = new List<FilterExpression>() { new FilterExpression() { FieldName = "ID", FilterValue = res.Result.FirstOrDefault().Group, FilterOperator = FilterConstants.EqualTo } }
                                })).Result.FirstOrDefault();
                            }
                            // The reroute applies only to a group with users. Otherwise type and
                            // category stay set and the three-filter branch runs.
                            if (routingGroup != null && routingGroup.Users != null && routingGroup.Users.Any())
                            {
                                ticket_group = routingGroup.ID;
                                TicketType = 0;
                                TicketCategory = 0;
                            }
                        }
                    }
                }

                // Here issues are filtered by impact only, with no stage filter. For example,
                // impact 3 on ticket 55 starts every issue whose TicketImpactID is 3.
                if (TicketImpact != 0 && TicketType == 0 && TicketCategory == 0 && ticket_id != 0)
                {

                    var ticket_issueResult = await supportManager.SelectTicketIssuesAsync(new SelectRequest()
                    {
                        PageSize = 0,
                        Filters = new List<FilterExpression>()
                        {
                        new FilterExpression() {
                            FieldName="TicketImpactID",
                            FilterValue=TicketImpact,
                            ConjunctionType=ConjunctionConstants.And,
                            FilterOperator=FilterConstants.EqualTo
                        }
                        }
                    });
                    if (ticket_issueResult.Result.Any())
                    {
                        foreach (var tik in ticket_issueResult.Result)
                        {
                            // Each issue is started exactly as in the other overload, keyed by
                            // ticket_id.
                            var issueStart = await supportManager.ExecuteUserRoleActionAsync(new ActionRequest
                            {
                                AppId = Resources.Apps.WelviviaConfiguration,
                                UniqueId = Resources.ActionProviders.StartTicketIssueActionProvider,
                                Context = request.Context,
                                ActionState = ActionState.Beginning,
                                Parameters = new ActionParameters()
                                {
                                    FormValues = new TicketIssue()
                                    {
                                        TicketID = ticket_id,
                                        ID = tik.ID,
                                        TicketIssueID = tik.ID,
                                        ProblemDescriptionID = tik.ProblemDescriptionID
                                    }
                                }
                            }, Convert.ToInt64(ticket_id));

                            // Diagnostics accumulate in mm.Additional, joined with no separator.
                            if (issueStart.Additional != null && issueStart.Additional is TicketIssue mag && !String.IsNullOrEmpty(mag.DiagnosticsMessage))
                            {
                                if (mm.Additional == null)
                                    mm.Additional = "";
                                mm.Additional += mag.DiagnosticsMessage;

                            }
                        }
                    }



                }
                else if (TicketType != 0 && TicketCategory != 0 && TicketImpact != 0 && ticket_id != 0)
                {

                    // Type, category and impact must all match; the ticket stage is not part of
                    // this filter.
                    var ticket_issueResult = await supportManager.SelectTicketIssuesAsync(new SelectRequest()
                    {
                        PageSize = 0,
                        Filters = new List<FilterExpression>()
                            {
                            new FilterExpression() {
                                FieldName="TicketImpactID",
                                FilterValue=TicketImpact,
                                ConjunctionType=ConjunctionConstants.And,
                                FilterOperator=FilterConstants.EqualTo
                            },
                            new FilterExpression() {
                                FieldName="TicketTypeID",
                                FilterValue=TicketType,
                                ConjunctionType=ConjunctionConstants.And,
                                FilterOperator=FilterConstants.EqualTo
                            },
                            new FilterExpression() {
                                FieldName="TicketCategoryID",
                                FilterValue=TicketCategory,
                                ConjunctionType=ConjunctionConstants.And,
                                FilterOperator=FilterConstants.EqualTo
                            }
                            }
                    });
                    if (ticket_issueResult.Result.Any())
                    {
                        foreach (var tik in ticket_issueResult.Result)
                        {
                            var issueStart = await supportManager.ExecuteUserRoleActionAsync(new ActionRequest
                            {
                                AppId = Resources.Apps.WelviviaConfiguration,
                                UniqueId = Resources.ActionProviders.StartTicketIssueActionProvider,
                                Context = request.Context,
                                ActionState = ActionState.Beginning,
                                Parameters = new ActionParameters()
                                {
                                    FormValues = new TicketIssue()
                                    {
                                        TicketID = ticket_id,
                                        ID = tik.ID,
                                        TicketIssueID = tik.ID,
                                        ProblemDescriptionID = tik.ProblemDescriptionID
                                    }
                                }
                            }, Convert.ToInt64(ticket_id));
                            if (issueStart.Additional != null && issueStart.Additional is TicketIssue mag && !String.IsNullOrEmpty(mag.DiagnosticsMessage))
                            {
                                if (mm.Additional == null)
                                    mm.Additional = "";
                                mm.Additional += mag.DiagnosticsMessage;

                            }
                        }
                    }



                }
                // Knowledge mapping runs on every completed call, even when no ticket document was
                // found. In that case tkobj is null and ticket_id is 0.
                var knowledgeMapping = await supportManager.ExecuteTicketGroupActionAsync(new ActionRequest
                {
                    AppId = Resources.Apps.WelviviaConfiguration,
                    UniqueId = Resources.ActionProviders.StartKnowledgeMappingActionProvider,
                    Context = request.Context,
                    ActionState = ActionState.Beginning,
                    Parameters = new ActionParameters()
                    {
                        FormValues = tkobj
                    }
                }, ticket_id);
                // Additional becomes a string here, so the appends below always have text to add
                // to.
                if (mm.Additional == null)
                    mm.Additional = "";
                if (tkobj != null && tkobj.Keys.Any(x => x == "emptyKnowledgeMapping"))
                {
                    // The marker is "@emptyKnowledgeMapping" followed by "true" or "false". For
                    // example, an active mapping appends "@emptyKnowledgeMappingtrue". A null
                    // mapping or an inactive one gives "false". The cast requires Additional to be
                    // that mapping type or null.
                    mm.Additional += "@emptyKnowledgeMapping" + (((TicketIssueKnowledgArticleMapping)knowledgeMapping.Additional) != null ? (((TicketIssueKnowledgArticleMapping)knowledgeMapping.Additional).IsActive ? "true" : "false") : "false");
                }

                // The contact update runs only when the ticket supplied a contact ID.
                if (contactid != 0)
                {
                    var contacts = await GetService<IContactManager>()
                      .SelectContactsAsync(new SelectRequest
                      {
                          PageSize = 0,
                          Filters = new List<FilterExpression>()
                          {
                            new FilterExpression() {
                                FieldName="ID",
                                FilterValue=contactid,
                                ConjunctionType=ConjunctionConstants.And,
                                FilterOperator=FilterConstants.EqualTo
                            }
                          }
                      });
                    if (contacts.Result.Any())
                    {
                        var ls = contacts.Result.ToList();
                        // The payload is built from request.Parameters.FormValues rather than from
                        // providerObject, and unlike the other overload it carries no
                        // "emptyTicket" field.
                        cnobj = new ExpandoObject()
                        {
                        }.AddProperties(request.Parameters.FormValues);
                        cnobj.Add("emptyName", ls[0].DisplayName);
                        cnobj.Add("emptyOrganization", ls[0].EmptyOrganization);
                        cnobj.Add("emptyOwner", ls[0].EmptyOwner);

                        cnobj.Add("emptyEmail", ls[0].ContactEmails);
                        cnobj.Add("emptyPhone", ls[0].ContactNumbers);
                    }
                    // When no contact matched, cnobj is still null and is passed as FormValues.
                    var IsResult = await GetService<IContactManager>()
                        .ExecuteContactActionAsync(new ActionRequest
                        {
                            AppId = Bizgaze.CRM.Resources.Apps.Contacts,
                            UniqueId = Resources.ActionProviders.CRMUpdateContactMailNoActionProvider,
                            ActionState = ActionState.Beginning,
                            Context = request.Context,
                            Parameters = new ActionParameters
                            {
                                FormValues = cnobj,
                                AppMode = AppMode.Edit
                            }
                        }, Convert.ToInt64(contactid));
                    if (IsResult != null)
                    {
                        if (mm == null)
                        {
                            mm = new ActionResponse() { Message = "" };
                        }
                        if (mm.Message == null)
                            mm.Message = "";
                        if (mm.Additional == null)
                            mm.Additional = "";
                        // The contact action's message is appended and its status replaces mm's.
                        // The final status is therefore the contact action's whenever it ran, and
                        // otherwise mm keeps the default status it was created with.
                        mm.Message += IsResult.Message;
                        mm.Status = IsResult.Status;
                        // The cast to string requires the contact action's Additional to be a
                        // string or null.
                        mm.Additional += (string)IsResult.Additional;
                    }
                }


                if (mm == null)
                {
                    return new ActionResponse<FormActionResponse>()
                    {
                        Status = ResponseStatus.Success,
                        Message = "",
                        Result = new FormActionResponse()
                        {
                            Message = ""

                        }

                    };
                }
                else
                {
                    // mm's status, message and accumulated Additional text are passed straight
                    // through.
                    return new ActionResponse<FormActionResponse>()
                    {
                        Status = mm.Status,
                        Message = mm.Message,
                        Result = new FormActionResponse()
                        {
                            Message = mm.Message

                        },
                        Additional = mm.Additional
                    };
                }
            }
            else
            {
                // States other than Completed report Success with empty messages.
                return new ActionResponse<FormActionResponse>()
                {
                    Status = ResponseStatus.Success,
                    Message = "",
                    Result = new FormActionResponse()
                    {
                        Message = ""

                    }

                };
            }

        }



        /// <summary>
        /// Ties this provider to a single action key, UpdateContactMailAndPhoneNo.
        /// </summary>
        public List<UniqueKey> AppliedApps => new List<UniqueKey>
            {
                Bizgaze.Support.Actions.UpdateContactMailAndPhoneNo
            };
    }
}
