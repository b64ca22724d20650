/*
 * Given the key of a marketplace row (providerObject.DefaultPKValue), ExecuteAsync reads that row,
 * looks up each operating-system id listed in its os column through the manager, and writes the
 * collected records back to the same row as JSON in osobj. The steps run in sequence and each one
 * can end the action early. A missing row, any failed lookup or a failed update returns an error
 * response, and in those cases no later step runs. The synchronous Execute does no work.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Welvivia.Managers;
using Unibase.Dependency;
using Unibase.Data.Expressions;
using Unibase.Data.Sql;
using Unibase.Platform.Data;
using Unibase.Platform.Forms.Providers;
using Unibase.Platform.Forms.Requests;
using Unibase.Platform.Keys;
using Unibase.Platform.Managers;
using System.Data;
using Welvivia.Infos;

namespace Welvivia.Providers.ActionProviders
{
    public class MarketPlacePostActionProvider : BaseManager, IFormActionProvider
    {
        public string ControllerClass => "WelviVia.Providers.ActionProviders.MarketPlacePostActionProvider";

        public string FormActionName => "Welvivia MarketPlace Post ActionProvider";

        public string Description => "Welvivia MarketPlace Post ActionProvider";

        public int ActionType => 2;

        /// <summary>
        /// UniqueId is the matching key in Resources.ActionProviders; AppliedApps is a new empty
        /// list on every read.
        /// </summary>
        public UniqueKey UniqueId => Resources.ActionProviders.WelviviaMarketPlacePostActionProvider;

        public List<UniqueKey> AppliedApps => new List<UniqueKey>() { };

        /// <summary>
        /// Returns obj unchanged with code "200" and never assigns defaultPKValue.
        /// </summary>
        public ActionResponse<ExpandoObject> Execute(ActionRequest request, object IdValue, ExpandoObject obj, List<DocParameter> docParametersList, ref long defaultPKValue)
        {
            return ActionResponse<ExpandoObject>.CreateSuccessResponse("200", obj);
        }

        public async Task<ActionResponse<FormActionResponse>> ExecuteAsync(ActionRequest request, FormActionProviderObject providerObject)
        {
            SelectRequest sRequest = SelectRequest.FromRequest(request);
            IDictionary<string, object> dictObj = providerObject.RequestObject;
            var welviviaManager = DependencyConfig.Resolve<IWelviviaManager>();
            // The same id drives both the select and the update below, so the row that is read is
            // the row that gets osobj.
            long marketplaceId = providerObject.DefaultPKValue;
            // Several columns are selected, but only os is read from the result.
            Select selectBaseQuery = new Select("bizgazewelvivia_marketplace").Columns("marketplaceid,appname,appversion,icon,os").Where(Exp.Eq("marketplaceid", marketplaceId));
            DataTable dt = await GetDataTableAsync(sRequest, selectBaseQuery, selectBaseQuery.GetParameters());
            // With no matching row nothing is looked up or written, and the caller gets code "0".
            if (dt.Rows.Count == 0 || dt == null)
            {
                return ActionResponse<FormActionResponse>.CreateErrorResponse("0", "marketplace Info Doesnot exist");
            }
            string os;
            // id is declared once and reassigned for each part of the os list.
            long id = 0L;
            List<Infos.OperatingSystem> osInfo = new List<Infos.OperatingSystem>();
            os= dt.Rows[0]["os"].ToString();
            // os holds ids separated by pipes, so "3|7" looks up 3, then 7. Empty parts are
            // skipped, so an app without an operating system gets an empty list; a non-numeric
            // part makes Convert.ToInt64 throw a FormatException.
            string[] osArray = os.Split("|", StringSplitOptions.RemoveEmptyEntries);
            for (int j=0; j < osArray.Length; j++)
            {
                id = Convert.ToInt64(osArray[j]);
                // One manager call per id, in listed order, so osInfo keeps the order of the os
                // column; a fresh SelectRequest is built from request for each call.
                SelectResponse<Infos.OperatingSystem> osObj = await welviviaManager.GetOperatingSystemAsync(SelectRequest.FromRequest(request), id);
                if (osObj.Status == ResponseStatus.Error)
                {
                    // The first failed lookup ends the action with the manager's message, and
                    // osobj is left as it was.
                    return ActionResponse<FormActionResponse>.CreateErrorResponse("0", osObj.Message);
                }
                osInfo.Add(osObj.Result);
            }
            // With default serializer options an empty list becomes "[]", so an app with an empty
            // os column gets "[]" in osobj.
            string osobj = JsonSerializer.Serialize(osInfo);
            Update osobjQuery = new Update("bizgazewelvivia_marketplace")
               .Value("osobj", osobj)
               .Where(Exp.Eq("marketplaceid", marketplaceId));
            // Goes through the _repository field inherited from BaseManager.
            var updateResponse = await _repository.ExecuteAsync(request, osobjQuery);
            if (updateResponse.Status == ResponseStatus.Error)
            {
                return ActionResponse<FormActionResponse>.CreateErrorResponse("404", "Failed to update bizgazewelvivia_marketplace");
            }
            // The as cast leaves Obj null if RequestObject is not an ExpandoObject; PkValue echoes
            // the marketplace id that was used.
            var actionResult = new FormActionResponse
            {
                Obj = dictObj as ExpandoObject,
                PkValue = providerObject.DefaultPKValue
            };
            return ActionResponse<FormActionResponse>.CreateSuccessResponse("200", actionResult);
        }
    }
}
