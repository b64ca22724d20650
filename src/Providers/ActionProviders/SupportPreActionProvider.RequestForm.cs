/*
 * Fills in a support-request form before it is shown. ExecuteActionAsync first collects ticket
 * issue groups and trims them to the issues of the resolved app. It then checks the user's
 * contacts to decide whether the request is fixed to one individual parent, and sets up the
 * RequestForId, TicketGroup and TicketPoint fields for that case or for the general case, where
 * the group choices depend on whether the user holds an admin role. Next it binds a workflow stage
 * and its state categories onto the Workflow and TicketStateId fields, and last it loads tag
 * suggestions. GetStateCode supplies English TicketPoint labels from the trimmed issue lists, and
 * every step writes into providerObject.Form, which is returned.
 */
using Unibase.Platform.Forms.Providers;
using System;
using Bizgaze.Support.Managers;
using System.Threading.Tasks;
using Unibase.Platform.Data;
using Bizgaze.Support.Infos;
using System.Collections.Generic;
using Bizgaze.Support.Requests;
using Unibase.Platform.Forms.Requests;
using Unibase.Platform.Core.Extensions;
using System.Linq;
using Unibase.Platform.Forms.Infos;
using Unibase.Platform.Core.Common.Constants.ProcessSettings;
using Unibase.Core.Helpers;
using Unibase.Platform.Forms.Managers;
using Unibase.Platform.Apps.Managers;
using Unibase.Platform.Apps.Infos;
using Unibase.Platform.Managers;
using TicketIssue = Bizgaze.Support.Infos.TicketIssue;

namespace Welvivia.Providers.ActionProviders
{
    public partial class SupportPreActionProvider : BaseManager, IFormActionProvider
    {
        /// <summary>
        /// Changes providerObject.Form in place. Every path that reaches the end returns a response
        /// built with success true. Exceptions thrown by the manager calls propagate to the caller.
        /// </summary>
        public async Task<ActionResponse<FormActionResponse>> ExecuteActionAsync(ActionRequest request,
            FormActionProviderObject providerObject)
        {

            // Shared paging request: the first 10 rows with four columns. It is reused for the
            // group lookup behind the TicketPoint labels, the non-admin group list, the help
            // settings read and the app workflow list, so changing Take or Columns here changes
            // all four.
            var selectRequest = new SelectRequest
            {
                Skip = 0,
                Take = 10,
                Columns = new List<string>
                {
                   "Id", "Code", "Name", "LogoObjectName"
                },
            };
            
            // Resolves the app whose issues, roles and tags are read. It is the session app when
            // the current app has no code or its code is "self-appl-mgmt", and otherwise the
            // current app's own Id. For example, a current app with code "self-service" and Id 42
            // gives appId 42 even when the session app differs.
            long appId = (string.IsNullOrEmpty(providerObject.CurrentApp.Code) || providerObject.CurrentApp.Code.Equals("self-appl-mgmt")) ? request.Session.AppId : providerObject.CurrentApp.Id;
            var ticketManager = this.GetManager<ISupportManager>();
            // Issue dictionary keyed by group code, with a list of TicketIssue for each key. These
            // lists are edited in place below, so the TicketPoint options and GetStateCode later
            // read the trimmed lists.
            var responseTmIssueDict = await ticketManager.GetTicketIssueDictAsync();
            // Only the first 10 groups, in the order the manager returns them, serve as the label
            // source for TicketPoint options in the individual-contact branch.
            var responseTmGroupDict = await ticketManager.GetSelectAsync<TicketGroup>(selectRequest);
            var groupdicts = responseTmGroupDict.Response;
            // Keeps only issues whose AppId equals the resolved appId. The result is the
            // allow-list used to trim the dictionary.
            var ticketIssueSelectRequest = new SelectRequest()
            {
                Filters = new List<Filter>()
                {
                    new Filter()
                    {
                        Key = "AppId",
                        Value = appId,
                        Operator = FilterOperators.Equal,
                        Logic = FilterLogics.And,
                        ValueType = FilterValueType.Long
                    }
                }
            };

            var ticketIssueSelectResponse = await ticketManager.GetTicketIssueSelectAsync(ticketIssueSelectRequest);

            List<TicketIssue> ticketIssues = ticketIssueSelectResponse.Response;

            List<Dictionary<string, object>> parameter = new List<Dictionary<string, object>>();

            // When the dictionary call is not successful, parameter stays empty and neither branch
            // builds TicketPoint options.
            if (responseTmIssueDict.Success)
            {
                
                foreach (var key in responseTmIssueDict.Response.Keys)
                {
                    // Issues of this app whose Code equals the dictionary key. A key is kept only
                    // when at least one such issue exists.
                    var listIssue = (ticketIssues as IEnumerable<TicketIssue>).Where(x => x.Code == key);

                    if (listIssue != null && listIssue.Count() > 0)
                    {
                        // Iterates over a ToList copy because entries are removed from the
                        // underlying list inside the loop. Removing from the list being enumerated
                        // would throw.
                        foreach (TicketIssue ticketSupportIssue in responseTmIssueDict.Response[key].ToList())
                        {
                            // Top-level entries (ParentId 0) are dropped, so only sub-issues
                            // remain as children. For example, the list [root (ParentId 0), a (Id
                            // 5), b (Id 6)], with this app's issues of that code having Ids {5},
                            // ends as [a].
                            if (ticketSupportIssue.ParentId == 0)
                            {
                                responseTmIssueDict.Response[key].Remove(ticketSupportIssue);
                            }
                            else
                            {
                                // A sub-issue survives only if its Id matches one of this app's
                                // issues whose Code equals the key.
                                var issue = listIssue.FirstOrDefault(x => x.Id == ticketSupportIssue.Id);
                                if (issue == null)
                                {
                                    responseTmIssueDict.Response[key].Remove(ticketSupportIssue);
                                }
                            }
                        }

                        // One single-key dictionary per kept group; the TicketPoint options look
                        // their children up here by key. A dictionary key with no app issues has
                        // no entry and gets no option.
                        parameter.Add(new Dictionary<string, object>
                            {       {key,responseTmIssueDict.Response[key] }   });
                    }
                }
            
            }
            var contactManager = this.GetManager<Bizgaze.CRM.Contacts.Managers.IContactManager>();
            var identityManager = this.GetManager<Unibase.Platform.Membership.Managers.IIdentityManager>();
            // Reads the contact parents for the session user in the session app, not in the
            // resolved appId. Only parents flagged IsFromDefaultPortal are kept.
            var contactSelectResponse = await contactManager.GetIndividualContactParentsAsync(request.Session.AccountId,
                request.Session.UserId, request.Session.AppId);
            var individualParents = contactSelectResponse.Response;

            individualParents = individualParents.Where(x => x.IsFromDefaultPortal == true).ToList();

            var userContacts = await identityManager.GetUserContactsAsync(request.Session.UserId, request.Session.AppId);

            var onlyIndividualContactExists = false;
            // The flag becomes true when any kept parent's ParentId equals the Id of one of the
            // user's contacts, and the loop stops at the first match. With no match, the general
            // branch below runs.
            if (userContacts != null && individualParents != null)
            {
                foreach (var userContact in userContacts.Response)
                {
                    if (individualParents.Count(ip => ip.ParentId == userContact.Id) > 0)
                    {
                        onlyIndividualContactExists = true;
                        break;
                    }
                }
            }

            // Individual-contact branch: the request is fixed to the first kept parent, and the
            // group defaults to the first active group by name.
            if (onlyIndividualContactExists)
            {
                if (individualParents != null && individualParents.Count > 0)
                {
                    // SubModuleEntityKey, RenderInfo and Value all carry the first parent's Id, so
                    // the field arrives preselected. No Options are set for it in this branch.
                    providerObject.Form.Data.Fields["RequestForId"].ExtendedInfo["SubModuleEntityKey"] =
                     individualParents[0].Id;

                    var renderObject = new FormFieldInfo { Value = individualParents[0].Id, IsCustom = true };
                    providerObject.Form.Data.Fields["RequestForId"].ExtendedInfo["RenderInfo"] = renderObject;
                    providerObject.Form.Data.Fields["RequestForId"].Value = individualParents[0].Id;
                }

                // Requests active groups only (Status equal to 1), sorted by Name ascending. There
                // is no Take, so every active group is fetched.
                var ticketGroupSelectRequest = new SelectRequest
                {
                    Sorts = new List<Sort>
                    {
                        new Sort
                        {
                            Key = "Name",
                            Direction = SortDirections.Ascending
                        }
                    },
                    Filters = new List<Filter>()
                    {
                        new Filter()
                        {
                            Key = "Status",
                            Value =1,
                            Operator =FilterOperators.Equal
                        }
                    }
                };

                var ticketGroupResponse = await ticketManager.GetSelectAsync<TicketGroup>(ticketGroupSelectRequest);
                var ticketGroups = ticketGroupResponse.Response;

                if (ticketGroups != null && ticketGroups.Count > 0)
                {
                    // Overwrites any existing TicketGroup value, unlike the general branch, which
                    // fills it only when empty. Only Value is set here; the TicketGroup options
                    // stay as the form already had them.
                    providerObject.Form.Data.Fields["TicketGroup"].Value = ticketGroups[0].Id;
                }

                if (responseTmIssueDict.Success)
                {

                    // Each issue group with issues of this app becomes an option keyed by its
                    // numeric code, with the pruned sub-issues as "children". Its label is the
                    // matching TicketGroup name by Code, or "Unassigned" when the group is not among
                    // the 10 groups fetched earlier.
                    providerObject.Form.Data.Fields["TicketPoint"].Options = responseTmIssueDict.Response.Keys.Where(x => parameter.Exists(y => y.ContainsKey(x))).Select(
                            x =>
                                new FormFieldOption
                                {
                                    Extended = new Dictionary<string, object>
                                    {
                                        {"children", parameter.FirstOrDefault(y=>y.Keys.Contains(x.ToString()))[x.ToString()]}
                                    },
                                    Key = Convert.ToInt64(x),
                                    Label = ((groupdicts).Count(t => t.Code == Convert.ToString(x)) == 0)
                                    ? "Unassigned" : (groupdicts).Where(t => t.Code == Convert.ToString(x)).ToList()[0].Name
                                }).ToList();
                }

                // All five fields are enabled at the end of this branch, whatever their earlier
                // state.
                providerObject.Form.Data.Fields["RequestForId"].Disabled = false;
                providerObject.Form.Data.Fields["TicketGroup"].Disabled = false;
                providerObject.Form.Data.Fields["TicketPoint"].Disabled = false;
                providerObject.Form.Data.Fields["Name"].Disabled = false;
                providerObject.Form.Data.Fields["Description"].Disabled = false;
            }
            else
            {
                string subModuleEntityLabel = string.Empty;
                // General branch: the first parent becomes the render key, but no Value is
                // assigned, so the user picks from the options set next.
                if (individualParents != null && individualParents.Count > 0)
                {
                    subModuleEntityLabel = individualParents[0].Name;
                    var renderObject = new FormFieldInfo { Value = individualParents[0].Id, IsCustom = true };
                    providerObject.Form.Data.Fields["RequestForId"].ExtendedInfo["SubModuleEntityKey"] =
                      individualParents[0].Id;
                    providerObject.Form.Data.Fields["RequestForId"].ExtendedInfo["RenderInfo"] = renderObject;
                }
                
                // Each kept parent becomes an option, with its Id as Value and its Name as Label.
                // A null parent list gives an empty option list.
                providerObject.Form.Data.Fields["RequestForId"].Options = (individualParents != null ? individualParents:new List<Bizgaze.CRM.Contacts.Infos.Contact>())
                    .Select(
                        x => new FormFieldOption
                        {
                            Value = x.Id,
                            Label = x.Name
                        }).ToList();

                var uId = request.Session.UserId;
                // The user counts as an admin when any role mapped to them in the resolved app has
                // a RoleId among the Ids returned by GetAdminsAsync.
                var adminRoleSelectResponse = await ticketManager.GetAdminsAsync();
                var adminRoles = adminRoleSelectResponse.Response;
                var availableRoleMapping = await identityManager.GetUserRoleMappingAsync(uId, appId);
                var adminIds = adminRoles.Select(x => x.Id).ToList();
                if (availableRoleMapping.Response.Exists(x => adminIds.Contains(x.RoleId)))
                {
                    // Admins get every active group sorted by Name, the same query as in the
                    // individual-contact branch.
                    var ticketGroupSelectRequest = new SelectRequest
                    {
                        Sorts = new List<Sort>
                        {
                            new Sort
                            {
                                Key = "Name",
                                Direction = SortDirections.Ascending
                            }
                        },
                        Filters = new List<Filter>()
                    {
                        new Filter()
                        {
                            Key = "Status",
                            Value =1,
                            Operator =FilterOperators.Equal
                        }
                    }
                    };
                    var ticketGroupResponse = await ticketManager.GetSelectAsync<TicketGroup>(ticketGroupSelectRequest);

                    var ticketGroups = ticketGroupResponse.Response;

                    providerObject.Form.Data.Fields["TicketGroup"].Options = ticketGroups.Select(x => new FormFieldOption
                    {
                        Value = x.Id,
                        Label = x.Name
                    }).ToList();
                    // Defaults to the first group only when the form has no value yet and a group
                    // exists.
                    if (providerObject.Form.Data.Fields["TicketGroup"].Value == null && ticketGroups.Count > 0)
                    {
                        providerObject.Form.Data.Fields["TicketGroup"].Value = ticketGroups[0].Id;
                    }
                }
                else
                {
                    providerObject.Form.Data.Fields["TicketGroup"].Disabled = true;
                    // Non-admins get the first 10 groups from the shared paging request, with no
                    // Status filter and no sort.
                    var ticketGroupSelectResponse = await ticketManager.GetSelectAsync<TicketGroup>(selectRequest);
                    var ticketGroups = ticketGroupSelectResponse.Response;
                    if (ticketGroups.Count == 0)
                    {
                        providerObject.Form.Data.Fields["TicketGroup"].Disabled = false;
                    }
                    providerObject.Form.Data.Fields["TicketGroup"].Options = ticketGroups.Select(x => new FormFieldOption
                    {
                        Value = x.Id,
                        Label = x.Name
                    }).ToList();
                    // As for admins, the first group becomes the value only when the field has
                    // none and at least one group came back.
                    if (providerObject.Form.Data.Fields["TicketGroup"].Value == null && ticketGroups.Count > 0)
                    {
                        providerObject.Form.Data.Fields["TicketGroup"].Value = ticketGroups[0].Id;
                    }
                }
                if (responseTmIssueDict.Success)
                {

                    // Options have the same shape as in the individual-contact branch, but the
                    // label comes from the group's own issues. For "en", GetStateCode returns the
                    // Name of the last issue coded "TI1" in the trimmed list, or an empty string
                    // when there is none. For other languages, the Name of the first "TI1" issue
                    // is used, falling back to the key itself. Convert.ToInt64 throws on a key
                    // that is not numeric.
                    providerObject.Form.Data.Fields["TicketPoint"].Options = responseTmIssueDict.Response.Keys.Where(x => parameter.Exists(y => y.ContainsKey(x))).Select(
                            x =>
                                new FormFieldOption
                                {
                                    Extended = new Dictionary<string, object>
                                    {
                                        {"children", parameter.FirstOrDefault(y=>y.Keys.Contains(x.ToString()))[x.ToString()]}
                                    },
                                    Key = Convert.ToInt64(x),
                                    Label = request.Session.Language =="en"
                                        ? GetStateCode(x, responseTmIssueDict.Response)
                                        : responseTmIssueDict.Response.ContainsKey(x)
                                        ? responseTmIssueDict.Response[x].FirstOrDefault(y=>y.Code == "TI1")!=null?responseTmIssueDict.Response[x].FirstOrDefault(y=>y.Code == "TI1").Name : x
                                        :x
                                }).ToList();
                }

                providerObject.Form.Data.Fields["RequestForId"].Disabled = false;
                providerObject.Form.Data.Fields["TicketGroup"].Disabled = false;
                providerObject.Form.Data.Fields["TicketPoint"].Disabled = false;
                providerObject.Form.Data.Fields["Name"].Disabled = false;
                providerObject.Form.Data.Fields["Description"].Disabled = false;
            }
            var stageManager = this.GetManager<IStageManager>();
            var appManager = this.GetManager<IAppManager>();
            var workflowId = 0L;
            var workflowInfo = new List<FormFieldInfo>();
            var stateCategoryInfo = new List<FormFieldInfo>();
            // Self-service apps take a single stage from the help settings. Every other app walks
            // its app workflows and binds each active stage.
            if ("self-service".Equals(providerObject.CurrentApp.Code))
            {
                ticketManager = this.GetManager<ISupportManager>();
                var helpSettings = await ticketManager.GetHelpSettingsAsync(selectRequest);
                // The first help setting's Value is unboxed to long and used as the stage Id. An
                // empty settings list, or a Value that is not a boxed long, throws here.
                var stage = await stageManager.GetByIdAsync((long)helpSettings.Response[0].Value);
                
                // Workflow binding happens only when the stage is found and the form has a
                // Workflow field.
                if (stage != null && (providerObject.Form.Data.Fields != null && (providerObject.Form.Data.Fields.Count > 0 && providerObject.Form.Data.Fields.ContainsKey("Workflow"))))
                {
                    var stateIds = string.Empty;
                    var label = string.Empty;
                    // Only "en" and "ar" are handled. For any other language the label stays empty
                    // and TicketStateId is left untouched, but the Workflow entries below are
                    // still written.
                    switch (request.Session.Language)
                    {
                        case "en":
                            // English uses the stage Name, falling back to Code when the stage Id
                            // is 0.
                            label = stage.Id != 0 ? stage.Name : stage.Code;
                            workflowId = stage.Id;
                            // ResolveStates turns the workflow Id into the state Id string passed
                            // as the last argument of the state category select. The first
                            // category found becomes the TicketStateId value and all categories
                            // become its options; an empty result throws at index 0.
                            stateIds = HttpContextExtension.ResolveStates(workflowId);
                            var stateCategoryManager = GetManager<Unibase.Platform.Apps.Managers.IStateCategoryManager>();
                            var stateCategorySelectResponse = await stateCategoryManager.GetSelectAsync(1, null, string.Empty, stateIds);
                            var stateCategories = stateCategorySelectResponse.Response;

                            providerObject.Form.Data.Fields["TicketStateId"].Value = stateCategories[0].Id;
                            providerObject.Form.Data.Fields["TicketStateId"].Options = stateCategories.Select(x => new FormFieldOption
                            {
                                Value = x.Id,
                                Label = x.Name
                            }).ToList();
                            break;
                        case "ar":
                            // Arabic uses the stage Description, falling back to Code when the Id
                            // is 0. The state category lookup matches the English case.
                            label = stage.Id != 0 ? stage.Description : stage.Code;
                            workflowId = stage.Id;
                            stateIds = HttpContextExtension.ResolveStates(workflowId);
                            var stateCategoryArManager = GetManager<Unibase.Platform.Apps.Managers.IStateCategoryManager>();
                            var stateCategoryArSelectResponse = await stateCategoryArManager.GetSelectAsync(1, null, string.Empty, stateIds);
                            var stateCategoryArs = stateCategoryArSelectResponse.Response;

                            providerObject.Form.Data.Fields["TicketStateId"].Value = stateCategoryArs[0].Id;
                            providerObject.Form.Data.Fields["TicketStateId"].Options = stateCategoryArs.Select(x => new FormFieldOption
                            {
                                Value = x.Id,
                                Label = x.Name
                            }).ToList();
                            break;
                    }

                    

                    // WorkflowCode and WorkflowName both receive stage.Code.
                    providerObject.Form.Data.Fields["Workflow"].ExtendedInfo[WorkflowProcessSettings.WorkflowId] = stage.Id;
                    providerObject.Form.Data.Fields["Workflow"].ExtendedInfo[WorkflowProcessSettings.WorkflowObject] = stage;
                    providerObject.Form.Data.Fields["Workflow"].ExtendedInfo[WorkflowProcessSettings.WorkflowCode] = stage.Code;
                    providerObject.Form.Data.Fields["Workflow"].ExtendedInfo[WorkflowProcessSettings.WorkflowName] = stage.Code;
                    // Each bound stage adds one entry, always marked selected with Value 1.
                    workflowInfo.Add(new FormFieldInfo
                    {
                        Selected = true,
                        Label = label,
                        Value = 1,
                        Field = "Workflow"
                    });
                }
            }
            else
            {
                appManager = this.GetManager<IAppManager>();
                // Marks the Workflow field with StateTypeSubmitted 1 before the app workflows are
                // read, even when no stage turns out to be active.
                providerObject.Form.Data.Fields["Workflow"].ExtendedInfo["StateTypeSubmitted"] = 1;
                // Workflow-stage pairs come from the shared paging request, so at most 10 are
                // read. Each is resolved to its stage, and only pairs with StatusId 1 are bound.
                var selectResponse = await appManager.GetAppWorkflowsNameAsync(selectRequest);
                foreach (StageStatus response in selectResponse.Response)
                {
                    var stage = await stageManager.GetByIdAsync(response.StageId);
                    if (stage != null)
                    {
                        // Each active stage overwrites TicketStateId and the Workflow entries, so
                        // when several are active the last one wins. workflowInfo gains one entry
                        // per active stage: for example, active stages A then B give WorkflowId B
                        // and two entries.
                        if (response.StatusId == 1L)
                        {
                            var stateIds = string.Empty;
                            var label = string.Empty;
                            switch (request.Session.Language)
                            {
                                case "en":
                                    label = stage.Id != 0 ? stage.Name : stage.Code;
                                    workflowId = stage.Id;
                                    stateIds = HttpContextExtension.ResolveStates(workflowId);
                                    var stateCategoryManager = GetManager<Unibase.Platform.Apps.Managers.IStateCategoryManager>();
                                    var stateCategorySelectResponse = await stateCategoryManager.GetSelectAsync(1, null, string.Empty, stateIds);
                                    var stateCategories = stateCategorySelectResponse.Response;

                                    providerObject.Form.Data.Fields["TicketStateId"].Value = stateCategories[0].Id;
                                    providerObject.Form.Data.Fields["TicketStateId"].Options = stateCategories.Select(x => new FormFieldOption
                                    {
                                        Value = x.Id,
                                        Label = x.Name
                                    }).ToList();
                                    break;
                                case "ar":
                                    label = stage.Id != 0 ? stage.Description : stage.Code;
                                    workflowId = stage.Id;
                                    stateIds = HttpContextExtension.ResolveStates(workflowId);
                                    var stateCategoryArManager = GetManager<Unibase.Platform.Apps.Managers.IStateCategoryManager>();
                                    var stateCategoryArSelectResponse = await stateCategoryArManager.GetSelectAsync(1, null, string.Empty, stateIds);
                                    var stateCategoryArs = stateCategoryArSelectResponse.Response;

                                    providerObject.Form.Data.Fields["TicketStateId"].Value = stateCategoryArs[0].Id;
                                    providerObject.Form.Data.Fields["TicketStateId"].Options = stateCategoryArs.Select(x => new FormFieldOption
                                    {
                                        Value = x.Id,
                                        Label = x.Name
                                    }).ToList();
                                    break;
                            }

                            

                            providerObject.Form.Data.Fields["Workflow"].ExtendedInfo[WorkflowProcessSettings.WorkflowId] = stage.Id;
                            providerObject.Form.Data.Fields["Workflow"].ExtendedInfo[WorkflowProcessSettings.WorkflowObject] = stage;
                            providerObject.Form.Data.Fields["Workflow"].ExtendedInfo[WorkflowProcessSettings.WorkflowCode] = stage.Code;
                            providerObject.Form.Data.Fields["Workflow"].ExtendedInfo[WorkflowProcessSettings.WorkflowName] = stage.Code;
                            workflowInfo.Add(new FormFieldInfo
                            {
                                Selected = true,
                                Label = label,
                                Value = 1,
                                Field = "Workflow"
                            });
                            // The same list object is assigned on each pass, so WorkflowStates
                            // ends up holding every entry added across the loop.
                            providerObject.Form.Data.Fields["Workflow"].ExtendedInfo["WorkflowStates"] = workflowInfo;
                            providerObject.Form.Data.Fields["Workflow"].ExtendedInfo["StateCategoryChoices"] = stateCategoryInfo;
                        }

                    }

                }
            }
            // Tag suggestions are loaded only when the form has a Tags field.
            if (providerObject.Form.Data.Fields.ContainsKey("Tags"))
            {
                var tagManager = GetManager<ITagManager>();
                // Selects the tag categories of the resolved app for the TicketRequest entity.
                var tagCategorySelectRequest = new SelectRequest
                {
                    Columns = new List<string> { "Code", "Name" },
                    Filters = new List<Filter>
                    {
                        new Filter
                        {
                            Key = "AppId",
                            Operator = FilterOperators.Equal,
                            Value = appId
                        },
                        new Filter
                        {
                            Key = "EntityName",
                            Operator = FilterOperators.Equal,
                            Value = "TicketRequest"
                        }
                    }
                };
                // Brackets group the two AppId filters, joined by Or, so a tag matches when its
                // AppId equals either the resolved appId or the session AccountId, and the
                // EntityName filter then applies to both. Results are sorted by Name and capped at
                // 10.
                var tagSelectRequest = new SelectRequest
                {
                    Columns = new List<string> { "Id", "Name", "Code", "Color", "TagCategory.Code", "TagCategory.Name", "TagCategory.EntityName" },
                    Filters = new List<Filter>
                    {
                        new Filter
                        {
                            LeftBracketCount = 1,
                            Key = "AppId",
                            Operator = FilterOperators.Equal,
                            Logic = FilterLogics.Or,
                            Value = appId
                        },
                        new Filter
                        {
                            Key = "AppId",
                            RightBracketCount = 1,
                            Operator = FilterOperators.Equal,
                            Value = request.Session.AccountId
                        },
                        new Filter
                        {
                            Key = "EntityName",
                            Operator = FilterOperators.Equal,
                            Value = "TicketRequest"
                        }
                    },
                    Sorts = new List<Sort>
                    {
                        new Sort
                        {
                            Key = "Name",
                            Direction = SortDirections.Ascending
                        }
                    },
                    Take = 10
                };
                // The call is not awaited here; .Result on the next line waits for the task to
                // finish. Only the tag names are kept, in the returned order.
                var responseTags = tagManager.GetGroupWiseTagsAsync(tagCategorySelectRequest, tagSelectRequest);
                var tags = responseTags.Result.Response.Tags.Response.Select(t => t.Name).ToArray();
                // Incoming Tags data is applied only when the request carries it and at least one
                // tag was found.
                if (request.Data.ContainsKey("Tags") && tags.Length != 0)
                {
                    // For a semicolon list, the value becomes one tag: the last fetched tag (in
                    // Name order) that appears among the split parts, or the first fetched tag
                    // when none match. For example, "Billing;Access" with fetched [Access,
                    // Billing, Other] ends as [Billing].
                    if (request.Data["Tags"].ToString().Contains(";"))
                    {
                        var setvalue = new[] { tags.ElementAt(0) };
                        foreach(var tag in tags)
                        {
                            if(request.Data["Tags"].ToString().Split(';').Contains(tag))
                            {
                                setvalue = new[] { tag };
                            }
                        }
                        providerObject.Form.Data.Fields["Tags"].Value = setvalue;
                    }
                    else
                    {
                        // Without a semicolon, the raw string becomes the single value, whether or
                        // not it is one of the fetched tags.
                        var setvalue = new[] { request.Data["Tags"].ToString() };
                        providerObject.Form.Data.Fields["Tags"].Value = setvalue;
                    }
                }
                // Keys and values are both the tag name; a name shared by two suggested tags is
                // kept once.
                var suggestionMap = tags.Distinct().Select(t => new KeyValuePair<object, object>(t, t)).ToDictionary(x => x.Key, x => x.Value);
                providerObject.Form.Data.Fields["Tags"].ExtendedInfo["SuggestionMap"] = suggestionMap;
            }
            return new ActionResponse<FormActionResponse>(true)
            {
                Response = new FormActionResponse
                {
                    Form = providerObject.Form
                }
            };
        }
        /// <summary>
        /// Returns the Name of the last issue in the key's list whose Code is "TI1", or an empty
        /// string when none matches. The dictionary indexer throws KeyNotFoundException for an
        /// absent key; the caller passes only keys taken from the same dictionary.
        /// </summary>
        public string GetStateCode(string x, Dictionary<string, List<TicketIssue>> ticketIssueDict)
        {
            string stateCode = "";
            foreach (TicketIssue ticketIssue in ticketIssueDict[x])
            {

                if (ticketIssue.Code == "TI1")
                {
                    stateCode = ticketIssue.Name;

                }
            }
            return stateCode;
        }
    }
}
