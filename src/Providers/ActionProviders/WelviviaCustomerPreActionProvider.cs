/*
 * A pre-save action for the customer form that fills in a missing branch. When the request's
 * branchid is 0, it takes the smallest BranchId from the company manager's branch list and writes
 * it back into the request object. That object is then returned as the response Obj. If no
 * branches come back, branchid stays 0.
 */
using Bizgaze.CRM.Companies.Managers;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading.Tasks;
using Unibase.Core;
using Unibase.Data.Expressions;
using Unibase.Data.Sql;
using Unibase.Dependency;
using Unibase.Platform.Data;
using Unibase.Platform.Forms.Providers;
using Unibase.Platform.Keys;
using Unibase.Platform.Managers;
using System.Linq;
using Unibase.Platform.Forms.Managers;

namespace WelviVia.Providers.ActionProviders
{
    public class WelviviaCustomerPreActionProvider : BaseManager, IFormActionProvider
    {
        public string ControllerClass => "WelviVia.Providers.ActionProviders.WelviviaCustomerPreActionProvider";

        public string FormActionName => "Welvivia Customer Pre ActionProvider";

        public string Description => "Welvivia Customer Pre ActionProvider";

        public UniqueKey UniqueId => Welvivia.Resources.ActionProviders.WelviviaCustomerPreActionProvider;

        public int ActionType => (int)ActionProviderType.PRE;

        public List<UniqueKey> AppliedApps
        {
            get
            {
                return new() { Welvivia.Resources.ActionProviders.WelviviaCustomerPreActionProvider };
            }
        }

        public async Task<ActionResponse<FormActionResponse>> ExecuteAsync(ActionRequest request, FormActionProviderObject providerObject)
        {
            SelectRequest sRequest = SelectRequest.FromRequest(request);
            IDictionary<string, dynamic> dictObj = providerObject.RequestObject;
            // The designation id is converted but not used afterwards; a missing key or a null
            // value gives 0.
            var designationId = dictObj.TryGetValue("designationid", out var designation) ? Convert.ToInt64(designation?.ToString()) : 0;

            // The branchid key must be present and non-null. Its text is converted, so "12"
            // becomes 12, while non-numeric text makes Convert.ToInt64 throw FormatException.
            long branchId = Convert.ToInt64(dictObj["branchid"].ToString());
            if (branchId == 0)
            {
                var _companyManager = DependencyConfig.Resolve<ICompanyManager>();
                var userBranches = await _companyManager.GetBranchesAsync(sRequest);
                if (userBranches.Result.Count > 0)
                {
                    // The branches are ordered by id and the first one is taken, so ids 7, 3 and 9
                    // give 3.
                    branchId = userBranches.Result.OrderBy(o => o.BranchId).Select(s => s.BranchId).FirstOrDefault();
                    // The long written here replaces whatever type the original entry held, so
                    // later steps see a number.
                    dictObj["branchid"] = branchId;
                }
            }

            // Obj is null when the request object is not an ExpandoObject.
            var formActionResponse = new FormActionResponse()
            {
                Obj = dictObj as ExpandoObject,
                PkValue = providerObject.DefaultPKValue
            };
            return ActionResponse<FormActionResponse>.CreateSuccessResponse("200", formActionResponse);
        }
    }
}
