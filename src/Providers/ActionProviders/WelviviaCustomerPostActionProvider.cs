/*
 * A post-save action for a contact that does two things before it checks branches. It adds a
 * follower whose FollowId and UserId are both the saved primary key, and it refreshes price-code
 * rules for that contact. If the contact has no user branches, it looks up the contact address
 * whose aliasname is "Hyderabad" and inserts a user-branch row linking the contact to that
 * address. It then makes that address the contact's default branch. Each failure in the branch
 * steps returns an error with code "404", by which time the follower and rule steps have already
 * run. Otherwise the request object is returned with message "200".
 */
using Bizgaze.CRM.Companies.Infos;
using Bizgaze.CRM.Companies.Managers;
using Bizgaze.Transact.Automation.Managers;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading.Tasks;
using Unibase.Data.Expressions;
using Unibase.Data.Sql;
using Unibase.Dependency;
using Unibase.Platform.Data;
using Unibase.Platform.Forms.Managers;
using Unibase.Platform.Forms.Providers;
using Unibase.Platform.Forms.Requests;
using Unibase.Platform.Keys;
using Unibase.Platform.Managers;

namespace WelviVia.Providers.ActionProviders
{
    public class WelviviaCustomerPostActionProvider : BaseManager, IFormActionProvider
    {
        public string ControllerClass => "WelviVia.Providers.ActionProviders.WelviviaCustomerPostActionProvider";

        public string FormActionName => "WelviviaCustomerPostAction";

        public string Description => " ";

        public int ActionType => (int)ActionProviderType.POST;

        public UniqueKey UniqueId => Welvivia.Resources.ActionProviders.WelviviaCustomerPostActionProvider;

        public List<UniqueKey> AppliedApps
        {
            get { return new() { }; }
        }

        public async Task<ActionResponse<FormActionResponse>> ExecuteAsync(ActionRequest request, FormActionProviderObject providerObject)
        {
            var dictObj = providerObject.RequestObject;
            SelectRequest sRequest = SelectRequest.FromRequest(request);

            var followerManager = DependencyConfig.Resolve<IFollowerManager>();
            var _companyManager = DependencyConfig.Resolve<ICompanyManager>();

            Follower follower = new()
            {
                FollowerId = 0,
                FollowId = providerObject.DefaultPKValue,
                UserId = providerObject.DefaultPKValue,
            };

            // The follower response is not inspected, so execution continues whatever it returns.
            await followerManager.AddFollowerAsync(request, follower);
            var ruleManager = DependencyConfig.Resolve<IRuleManager>();
            await ruleManager.RefreshPriceCodeRuleByContactAndLobAsync(request, providerObject.DefaultPKValue);
            var userBranches = await _companyManager.GetUserBranchesAsync(sRequest, providerObject.DefaultPKValue);
            // Branch assignment runs only when the contact has no branches at all; a contact with
            // one or more keeps them unchanged.
            if (userBranches.Result.Count == 0)
            {
                var contAddQuery = new Select("bizgazecrm_contactaddress")
                    .Columns("contactaddressid")
                    .Where(Exp.Eq("aliasname", "Hyderabad"));
                // A null table or one with no rows means no address has that alias, and the action
                // stops with an error.
                var dt = await GetDataTableAsync(sRequest, contAddQuery, contAddQuery.GetParameters(SqlDialect.Default()));
                if (dt == null || dt.Rows.Count == 0)
                {
                    return ActionResponse<FormActionResponse>.CreateErrorResponse("404", "default branch info doesn't exists");
                }

                // The query has no ordering, so when several addresses share the alias the row
                // that comes first is whichever the database returns first.
                var branchId = Convert.ToInt64(dt.Rows[0]["contactaddressid"]);

                // IsNewEntity with Id 0 and IsIdentity set makes SaveAsync insert a new row with a
                // generated userbranchid.
                var dataItem = new EntityOptions
                {
                    IsIdentity = true,
                    IsNewEntity = true,
                    TableName = "bizgazecrm_userbranches",
                    PkColumn = "userbranchid",
                    IsExcludeFromAudit = false,
                    Id = 0
                };

                Dictionary<string, dynamic> extraData = new()
                {
                    { "userid", providerObject.DefaultPKValue },
                    { "branchid", branchId }
                };

                var userBranchResponse = await _repository.SaveAsync(request, dataItem, extraData);

                if (userBranchResponse.Status == ResponseStatus.Error)
                {
                    return ActionResponse<FormActionResponse>.CreateErrorResponse("404", userBranchResponse.Message);
                }

                // This step runs only after the user-branch insert succeeded, so the default
                // branch always points at a branch just linked to the contact.
                var updateQuery = new Unibase.Data.Sql.Update("bizgazecrm_contacts")
                    .Value("defaultbranchid", branchId)
                    .Where(Exp.Eq("contactid", providerObject.DefaultPKValue));

                // The same response variable is reused, so the check below reflects only this
                // update.
                userBranchResponse = await _repository.ExecuteAsync(request, updateQuery);

                if (userBranchResponse.Status == ResponseStatus.Error)
                {
                    return ActionResponse<FormActionResponse>.CreateErrorResponse("404", userBranchResponse.Message);
                }
            }
            // The `as` cast yields a null Obj when the request object is not an ExpandoObject.
            var formActionResponse = new FormActionResponse()
            {
                Obj = dictObj as ExpandoObject,
                PkValue = providerObject.DefaultPKValue
            };
            return ActionResponse<FormActionResponse>.CreateSuccessResponse("200", formActionResponse);
        }
    }
}
