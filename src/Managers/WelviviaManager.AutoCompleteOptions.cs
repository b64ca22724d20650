/*
 * Builds autocomplete option lists for servers and branches. Each method narrows the caller's
 * SelectRequest filter with a name match on the search term, fetches the matching records, and
 * maps each one to an Option holding its name and its id as a string. The filter is written back
 * into the same request, so the caller's object keeps the added condition after the call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unibase.Core.Helpers.AutoComplete;
using Unibase.Data.Expressions;
using Unibase.Platform.Data;
using Unibase.Platform.Managers;

namespace Welvivia.Managers
{
    internal partial class WelviviaManager : BaseManager, IWelviviaManager
    {
        public async Task<SelectResponse<List<Option>>> GetServerOptionsAsync(SelectRequest srequest, string term)
        {
            var filter = srequest.Filter();
            // An empty term or the literal text "undefined" adds no name condition, so every
            // record matching the existing filter is returned.
            if (!string.IsNullOrEmpty(term) && term != "undefined")
                filter = filter & Exp.Like(Welvivia.Infos.Server.Property.ServerName.ToString(), term);

            srequest.Filter(filter);

            var sRes = await GetServersAsync(srequest);

            var list = new List<Option>();

            // With no matches, one placeholder option with an empty value is returned, so
            // TotalRecords is 1 rather than 0.
            if (sRes.Result.Count > 0)
                list = sRes.Result.Select(obj => new Option(obj.ServerName, obj.ServerId.ToString())).ToList();
            else
                list.Add(new Option("No Data found", ""));

            return new SelectResponse<List<Option>>
            {
                Result = list,
                TotalRecords = list.Count
            };
        }

        public async Task<SelectResponse<List<Option>>> GetBranchOptionsAsync(SelectRequest srequest, string term)
        {
            var filter = srequest.Filter();
            if (!string.IsNullOrEmpty(term) && term != "undefined")
                filter = filter & Exp.Like(Bizgaze.CRM.Companies.Infos.Branch.Property.BranchName.ToString(), term);

            srequest.Filter(filter);

            // Branch records come from _companyManager, not from this manager's own server query.
            var sRes = await _companyManager.GetBranchesAsync(srequest);

            var list = new List<Option>();

            if (sRes.Result.Count > 0)
                list = sRes.Result.Select(obj => new Option(obj.BranchName, obj.BranchId.ToString())).ToList();
            else
                list.Add(new Option("No Data found", ""));

            return new SelectResponse<List<Option>>
            {
                Result = list,
                TotalRecords = list.Count
            };
        }
    }
}
