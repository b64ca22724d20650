/*
 * Runs the read-side queries of the Welvivia manager for operating systems, IP pool entries and
 * branch connection details. The operating system and IP methods change the caller's SelectRequest
 * in place by adding an equality condition to its filter. They then pass it to the base manager's
 * list or single-row helpers. The branch lookup builds its own SQL select against the branches
 * table and turns the rows into dictionaries. It returns either an error response or an object
 * carrying the URL and API token.
 */
using Welvivia.Infos;
using Unibase.Data;
using Unibase.Data.Expressions;
using Unibase.Data.Sql;
using Unibase.Platform;
using Unibase.Platform.Data;
using Unibase.Platform.DataSources.Attributes;
using Unibase.Platform.Managers;
using Unibase.Core.Helpers;
using System;
using System.Data;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading.Tasks;
using OperatingSystem = Welvivia.Infos.OperatingSystem;


using Welvivia;

namespace Welvivia.Managers
{
    internal partial class WelviviaManager : BaseManager, IWelviviaManager
    {
        #region SelectMethods

        #region OperatingSystemMethods

        /// <summary>
        /// Adds no conditions of its own, so the rows returned are whatever the request already
        /// selects.
        /// </summary>
        [SelectMethod(ApiName = "Get Operating Systems", AppName = "hireserver", Description = "GetOperatingSystems", UniqueName = "bizgaze_welvivia_servers_getoperatingsystems", MethodName = "getoperatingsystems", ModuleName = "machines", PackageName = "welvivia")]
        public async Task<SelectResponse<List<OperatingSystem>>> GetOperatingSystemsAsync(SelectRequest srequest)
        {
            return await GetListAsync<OperatingSystem>(srequest);
        }

        public async Task<SelectResponse<OperatingSystem>> GetOperatingSystemAsync(SelectRequest srequest, long OSId)
        {
            // An id of zero gives null rather than a response object, so callers must check for
            // null before reading the result.
            if (OSId == 0)
                return null;
            // Combines with an existing filter only when one is present. With filter F and OSId 7
            // the result is F & operatingsystemid = 7; with no filter it is just operatingsystemid
            // = 7.
            srequest.Filter(srequest.Filter() == null ? Exp.Eq("operatingsystemid", OSId) : srequest.Filter() & Exp.Eq("operatingsystemid", OSId));
            return await GetSingleAsync<OperatingSystem>(srequest);
        }

        #endregion OperatingSystemMethods

        #region IPPoolMethods

        public async Task<SelectResponse<List<IPPool>>> GetIPListAsync(SelectRequest srequest)
        {
            return await GetListAsync<IPPool>(srequest);
        }

        public async Task<SelectResponse<IPPool>> PickAvailableIPAsync(SelectRequest srequest)
        {
            var filter = srequest.Filter();
            // Compares the status column with the Available enum value stored as its integer, then
            // fetches a single matching entry.
            filter &= Exp.Eq(IPPool.Property.IpStatus.ToString(), (int)Enums.IPStatus.Available);
            srequest.Filter(filter);
            return await GetSingleAsync<IPPool>(srequest);
        }

        public async Task<SelectResponse<IPPool>> GetIPByIPPoolIdAsync(SelectRequest srequest, long IPPoolId)
        {
            var filter = srequest.Filter();
            // The column name comes from the property enum's name, not a string literal.
            filter &= Exp.Eq(IPPool.Property.IPPoolId.ToString(), IPPoolId);
            srequest.Filter(filter);
            return await GetSingleAsync<IPPool>(srequest);
        }

        #endregion IPPoolMethods

        #region BranchMethods
        [SelectMethod(ApiName = "Get Branch Details", AppName = "hireserver", Description = "To Get Branch Details", UniqueName = "bizgaze_welvivia_servers_getbranchdetails", MethodName = "getbranchdetails", ModuleName = "machines", PackageName = "welvivia", ParamName1 = "branchid")]
        public async Task<SelectResponse<object>> GetBranchDetailsAsync(SelectRequest sRequest, long BranchId)
        {
            var select = new Select("bizgazecrm_branches")
          .Columns("branchurl,apitoken").Where(Exp.Eq("branchid", BranchId));
            List<Parameter> parameters = new List<Parameter>();
            parameters.Add(new Parameter("branchid", BranchId));
            

            // Turns the returned table into one dictionary per row, keyed by column name.
            List<Dictionary<string, object>> Result = JsonHelper.ToJson(await GetDataTableAsync(sRequest, select, parameters));
            dynamic branchInfo = new ExpandoObject();
           
            if (Result.Count > 0)
            {
                // Both fields must be non-empty. A missing URL is reported before a missing token,
                // each as a 404 error.
                if (string.IsNullOrEmpty(Result[0]["branchurl"].ToString()))
                    return SelectResponse<dynamic>.CreateErrorResponse("404", "branch url is empty");
                if (string.IsNullOrEmpty(Result[0]["apitoken"].ToString()))
                    return SelectResponse<dynamic>.CreateErrorResponse("404", "apitoken is empty");

                branchInfo.branchurl = Result[0]["branchurl"].ToString();
                // The URL is stored as a string, while the token keeps its raw column value.
                branchInfo.apitoken = Result[0]["apitoken"];
            }
            else {
                return SelectResponse<dynamic>.CreateErrorResponse("404", "branchinfo doesnot exists");
            }

            // The count passed is the number of rows returned.
            return SelectResponse<dynamic>.CreateSuccessResponse("200", branchInfo, Result.Count);
        }

        #endregion BranchMethods

        #endregion SelectMethods
    }


}
