/*
 * Builds a CSV download of machine records. Filter values are read from the request's dynamic
 * payload and ANDed onto the request's own filter. A joined select then runs over machines,
 * servers, contacts, stages, IP pools, orders and contact addresses. Each result row is matched by
 * vmid against stored virtual machine details to fill an added ProxmoxStage column. The table is
 * written as CSV under a per-tenant temp folder and read back as the file returned in the
 * response.
 */
using Unibase.Core.Helpers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Unibase.Data;
using Unibase.Data.Expressions;
using Unibase.Data.Sql;
using Unibase.Helpers.FileHelper.Infos;
using Unibase.Platform.Data;
using Unibase.Platform.DataSources.Attributes;
using Unibase.Platform.Managers;
using Welvivia.Infos;
using Unibase.Platform.Apps.Infos;

namespace Welvivia.Managers
{
    internal partial class WelviviaManager : BaseManager, IWelviviaManager
    {
        [ActionMethod(ApiName = "Get download data ", AppName = "hireserver", Description = "GetVirtualMachinesDataforFilter", UniqueName = "bizgaze_welvivia_servers_downloaddata", MethodName = "downloaddata", ModuleName = "machines", PackageName = "welvivia")]
        public async Task<SelectResponse<Unibase.Helpers.FileHelper.Infos.File>> DownloadDataAsync(ActionRequest request, ExpandoObject obj)
        {
            Unibase.Core.Helpers.IFileHelper _fileHelper = Unibase.Dependency.DependencyConfig.Resolve<Unibase.Core.Helpers.IFileHelper>();
            SelectRequest sRequest = SelectRequest.FromRequest(request);
            IDictionary<string, object> data = obj;
            var serverid = data.ContainsKey("ServerId") ? Convert.ToInt64(data["ServerId"].ToString()) : 0;
            // Page and Rows have no defaults: the dictionary indexer throws KeyNotFoundException
            // when either key is absent, unlike the optional keys around them.
            var page = Convert.ToInt32(data["Page"].ToString());
            var branchid = data.ContainsKey("BranchId") ? Convert.ToInt64(data["BranchId"].ToString()) : 0;
            var noofrows = Convert.ToInt32(data["Rows"].ToString());
            // Stage defaults to "1", and only the exact string "All" skips the stage condition.
            var stage = data.ContainsKey("Stage") ? data["Stage"].ToString() : "1";
            var fromDate = data.ContainsKey("FromDate") ? data["FromDate"].ToString() : "";
            var toDate = data.ContainsKey("ToDate") ? data["ToDate"].ToString() : "";
            // Each branch below ANDs one more condition onto this expression. Server and branch
            // conditions are written back to the request at once, while date and stage conditions
            // reach it only through the final non-null check.
            var serverFilter = sRequest.Filter();
            if (serverid != 0)
            {
                serverFilter = serverFilter & Exp.Eq("mac.serverid", serverid);
                sRequest.Filter(serverFilter);
            }
            if (branchid != 0)
            {
                serverFilter = serverFilter & Exp.Eq("mac.branchid", branchid);
                sRequest.Filter(serverFilter);
            }
            // The range applies only when both dates are given, so a lone FromDate or ToDate is
            // ignored. Convert.ToDateTime throws FormatException on text it cannot parse.
            if (!string.IsNullOrEmpty(fromDate) && !string.IsNullOrEmpty(toDate))
            {
                var from = Convert.ToDateTime(fromDate);
                var to = Convert.ToDateTime(toDate);
                serverFilter = serverFilter & Exp.Between("mac.createddate", from, to);
            }
            if (stage != "All")
            {
                // The stage value is compared as a string against the column named by
                // Stage.Property.IsActive.
                serverFilter = serverFilter & Exp.Eq(Unibase.Platform.Apps.Infos.Stage.Property.IsActive.ToString(), stage);
            }
            if (serverFilter != null)
            {
                sRequest.Filter(serverFilter);
            }
            // One string carries the whole comma-separated column list, including the SystemStage
            // and location aliases. The vmid column is required by the matching loop below.
            string[] columns = { "mac.machinename,stage.stagename as SystemStage , mac.createddate,con.contactname, ca.aliasname as location   ,ser.servername,mac.vmid" };
            SelectCommand selectCommand = new Select("bizgazewelvivia_machines mac")
               .Columns(columns)
               .LeftOuterJoin("bizgazewelvivia_servers ser", Exp.EqColumns("ser.serverid", "mac.serverid"))
               .LeftOuterJoin("bizgazecrm_contacts con", Exp.EqColumns("con.contactid", "mac.userid"))
               .LeftOuterJoin("unibase_stages stage", Exp.EqColumns("stage.stageid", "mac.stageid"))
               .LeftOuterJoin("unibase_stagestatus ss", Exp.EqColumns("ss.stagestatusid", "stage.stagestatusid"))
               .LeftOuterJoin("bizgazewelvivia_ippool ip", Exp.EqColumns("ip.ippoolid", "mac.ippoolid"))
               .LeftOuterJoin("bizgazetransact_orders o", Exp.EqColumns("o.orderid", "mac.orderid"))
               .LeftOuterJoin(" bizgazecrm_contactaddress ca", Exp.EqColumns("ca.contactaddressid ", "mac.branchid")).Where(serverFilter);
            DataTable dt = await GetDataTableAsync(sRequest, selectCommand, selectCommand.GetParameters(SqlDialect.Default()));
            // Rows with no matching detail record, or whose detail has a null status, leave this
            // column empty.
            dt.Columns.Add("ProxmoxStage", typeof(string));
            var virtualMachines = await _nsdbContext.GetListAsync<VirtualMachine>(GetConnection(request), "bizgazewelvivia_virtualmachinedetails");
            foreach (VirtualMachine item in virtualMachines)
            {
                // Field<long> expects vmid to be a non-null 64-bit value in each row scanned. Only
                // the first matching row is updated: if two rows share vmid 101, only the earlier
                // one gets the status.
                var match = dt.AsEnumerable().Where(myRow => myRow.Field<long>("vmid") == item.vmid).FirstOrDefault();

                if (match != null)
                {

                    if (item.status != null)
                        match["ProxmoxStage"] = item.status;
                }

            };
            // The new GUID gives every call its own folder under the tenant's temp path. The path
            // is relative and is resolved against the current directory by Path.GetFullPath.
            var finalFileName = "wwwroot/_files/temp/" + request.Identity.TenantId.ToString() + "/Welvivia/" + Guid.NewGuid().ToString() + "";
            string csvfinalpath = Unibase.Core.Helpers.ExcelHelper.DataTabletoCsv(Path.GetFullPath(finalFileName), dt);
            // The name returned by the CSV writer is appended to the relative folder, so the file
            // helper reads the same file that was just written.
            string finalpath = finalFileName + "/" + csvfinalpath;
            var filedata = _fileHelper.GetFileInfo(finalpath);
            // Only name, type, text data and byte data are copied into the returned file object.
            var file = new Unibase.Helpers.FileHelper.Infos.File()
            {
                FileName = filedata.FileName,
                FileType = filedata.FileType,
                FileData = filedata.FileData,
                ByteData = filedata.ByteData
            };
            return new SelectResponse<Unibase.Helpers.FileHelper.Infos.File>
            {
                Result = file
            };
        }
    }
}
