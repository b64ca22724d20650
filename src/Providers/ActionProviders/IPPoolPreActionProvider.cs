/*
 * Stops an IP pool record from being saved when its private IP is already used by a different pool
 * record in the same branch. ExecuteAsync reads privateip, branchid and ippoolid from the request
 * object and loads all bizgazewelvivia_ippool rows with that IP and branch. It then keeps the
 * ippoolid values that differ from the current one. If any remain it returns an error; otherwise
 * it returns success, passing the request object and default key through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading.Tasks;
using Unibase.Data.Expressions;
using Unibase.Data.Sql;
using Unibase.Platform.Data;
using Unibase.Platform.Forms.Providers;
using Unibase.Platform.Forms.Requests;
using Unibase.Platform.Keys;
using Unibase.Platform.Managers;
using Unibase.Dependency;
using System.Data;
using Welvivia.Managers;

namespace WelviVia.Providers.ActionProviders
{
    public class IPPoolPreActionProvider : BaseManager, IFormActionProvider
    {
        public string ControllerClass
        {
            get
            {
                return "WelviVia.Providers.ActionProviders.CheckIPAddressPreActionProvider";
            }
        }

        public string FormActionName
        {
            get
            {
                return "CheckIPAddress PreAction";
            }
        }

        public string Description
        {
            get
            {
                return "CheckIPAddressPreAction_Welvivia";
            }
        }

        public UniqueKey UniqueId
        {
            get
            {
                return Welvivia.Resources.ActionProviders.CheckIPAddress_PreAction;
            }
        }

        public int ActionType
        {
            get
            {
                return 1;
            }
        }

        public List<UniqueKey> AppliedApps
        {
            get
            {
                return new List<UniqueKey>()
                {
                    Welvivia.Resources.ActionProviders.CheckIPAddress_PreAction
                };
            }
        }

        /// <summary>
        /// Returns null instead of a response; the duplicate check runs only in ExecuteAsync.
        /// </summary>
        public ActionResponse<ExpandoObject> Execute(
          ActionRequest request,
          object IdValue,
          ExpandoObject obj,
          List<DocParameter> docParametersList,
          ref long defaultPKValue)
        {
            return null;
        }

        public async Task<ActionResponse<FormActionResponse>> ExecuteAsync(
          ActionRequest request,
          FormActionProviderObject providerObject)
        {
            SelectRequest selectRequest = SelectRequest.FromRequest(request);
            IDictionary<string, object> requestObject = providerObject.RequestObject;
            var _WelviviaManager = DependencyConfig.Resolve<IWelviviaManager>();
            // All three keys must be present with non-null values, and branchid and ippoolid must
            // parse as whole numbers, or this method throws before querying.
            string PrivateIP = requestObject["privateip"].ToString();
            long branchId = Convert.ToInt64(requestObject["branchid"].ToString());
            long ipPoolId = Convert.ToInt64(requestObject["ippoolid"].ToString());
            // Both conditions must hold, so the same IP in another branch does not count as a
            // clash.
            Exp condition = Exp.Eq("privateip", PrivateIP) & Exp.Eq("branchid", branchId);
            Select select = new Select("bizgazewelvivia_ippool sr").Where((SqlExpression)condition);
            DataTable dataTable = await GetDataTableAsync(selectRequest, select, select.GetParameters(SqlDialect.Default()));
            // Built before the check so both success paths return the same unchanged object and
            // key.
            FormActionResponse formActionResponse = new FormActionResponse()
            {
                Obj = requestObject as ExpandoObject,
                PkValue = providerObject.DefaultPKValue
            };
           if (dataTable.Rows.Count != 0)
           {
                DataRowCollection rows = dataTable.Rows;
                List<long> existingIpPoolId = new List<long>();
                foreach (DataRow row in rows)
                {
                    existingIpPoolId.Add(Convert.ToInt64(row["ippoolid"]));
                }
                List<long> checkIpPoolId = new List<long>();
                // Rows holding the record's own ippoolid are ignored, so re-saving it is allowed.
                // For example, with ippoolid 7 and rows {7} the list is empty and the save passes;
                // with rows {7, 9} it is {9} and the save fails.
                checkIpPoolId = existingIpPoolId.FindAll(x => x != ipPoolId);
                if (checkIpPoolId.Count > 0)
                {
                    return ActionResponse<FormActionResponse>.CreateErrorResponse("", "PrivateIP  already exists please change your privateip");
                }
                return ActionResponse<FormActionResponse>.CreateSuccessResponse("200", formActionResponse);
            }
         
            // No row matched, so the IP is free in this branch.
            return ActionResponse<FormActionResponse>.CreateSuccessResponse("200", formActionResponse);
        }
    }
}
