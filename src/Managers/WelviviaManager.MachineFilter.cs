/*
 * Returns a filtered, paged list of machines for an action endpoint, and fills in each machine's
 * current virtual machine status. Filter values are read from a dynamic payload and ANDed onto the
 * request's own filter expression. The query runs twice: once without paging to count every match,
 * and once paged to fetch the rows. Each returned machine's ActualStage is then taken from the
 * virtual machine details table by matching VMID.
 */
using Welvivia.Infos;

using System;
using System.Collections.Generic;
using System.Linq;
using Unibase.Data;
using Unibase.Data.Enums;
using Unibase.Data.Expressions;
using Unibase.Platform.Data;

using Unibase.Platform.DataSources.Attributes;
using Unibase.Platform.Managers;
using System.Threading.Tasks;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Dynamic;

namespace Welvivia.Managers
{
    internal partial class WelviviaManager : BaseManager, IWelviviaManager
    {
                [ActionMethod(ApiName = "Get virtualMachines data ", AppName = "hireserver", Description = "GetVirtualMachinesDataforFilter", UniqueName = "bizgaze_welvivia_servers_getvirtualmachinesdataforfilter", MethodName = "getvirtualmachinesdataforfilter", ModuleName = "machines", PackageName = "welvivia")]
                public async Task<ActionResponse<List<Machine>>> GetVirtualMachinesDataforFilterAsync(ActionRequest request, ExpandoObject obj)
                {
                    SelectRequest srequest = SelectRequest.FromRequest(request);            

                    IDictionary<string, object> data = obj;

                    // A missing ServerId, BranchId or Stage falls back to a value that later means
                    // no filter. Page and Rows have no fallback, so the indexer throws if either
                    // key is absent.
                    dynamic serverId = !data.ContainsKey("ServerId") ? 0 : Convert.ToInt64(data["ServerId"].ToString());
                    dynamic page = Convert.ToInt32(data["Page"].ToString());
                    dynamic branchId = !data.ContainsKey("BranchId") ? 0 : Convert.ToInt64(data["BranchId"].ToString());
                    dynamic rows = Convert.ToInt32(data["Rows"].ToString());
                    dynamic stage = !data.ContainsKey("Stage") ? "All" : data["Stage"].ToString();
                    dynamic fromDate = !data.ContainsKey("FromDate") ? "" : data["FromDate"].ToString();
                    dynamic toDate = !data.ContainsKey("ToDate") ? "" : data["ToDate"].ToString();                    

                    // The request's existing filter is the starting point, so these conditions
                    // narrow it rather than replace it.
                    Exp exp = srequest.Filter();

                    if (serverId != 0)
                    {
                        exp = exp & Exp.Eq(Infos.Machine.Property.ServerId.ToString(), serverId);
                        srequest.Filter(exp);
                    }

                    if (branchId != 0)
                    {
                        exp = exp & Exp.Eq(Infos.Machine.Property.BranchId.ToString(), branchId);
                        srequest.Filter(exp);
                    }

                    // The date range is applied only when both dates are given, so one date alone
                    // is ignored. Text that Convert.ToDateTime cannot parse throws.
                    if (!string.IsNullOrEmpty(fromDate) && !string.IsNullOrEmpty(toDate))
                    {

                        DateTime CreatedOnFrom = Convert.ToDateTime(fromDate);
                        DateTime CreatedOnTo = Convert.ToDateTime(toDate);

                        exp = exp & Exp.Between(Infos.Machine.Property.CreatedDate.ToString(), CreatedOnFrom, CreatedOnTo);
                    }

                    // Any Stage value other than All is matched, as given, against the IsActive
                    // property.
                    if (stage != "All")
                    {
                        exp = exp & Exp.Eq(Unibase.Platform.Apps.Infos.Stage.Property.IsActive.ToString(), stage);
                    }

                    if (exp != null)
                    {
                        srequest.Filter(exp);
                    }

                    // This query runs before SetPaging, so its count covers all matches. For
                    // example, 45 matches with Rows 10 give TotalRecords 45 but at most 10 items.
                    var allMatches = await base.GetListAsync<Machine>(srequest);

                    srequest.SetPaging(page, rows);

                    if (exp != null)
                    {
                        srequest.Filter(exp);
                    }

                    var list = await base.GetListAsync<Machine>(srequest);


                    // The whole details table is loaded once and searched in memory for each
                    // machine.
                    var virtualMachines = await _nsdbContext.GetListAsync<VirtualMachine>(GetConnection(request), "bizgazewelvivia_virtualmachinedetails");


                    foreach (var item in list.Result)
                    {

                        // A machine with no matching vmid gets an empty ActualStage, and if
                        // several rows match, the first one's status is used.
                        var virtualMachine = virtualMachines.Where(x => x.vmid == item.VMID).FirstOrDefault();
                        item.ActualStage = virtualMachine == null ? "" : virtualMachine.status;

                    }


                    return new ActionResponse<List<Machine>>
                    {
                        Result = list.Result,
                        TotalRecords = allMatches.Result.Count                       
                    };

                }
    }
}
