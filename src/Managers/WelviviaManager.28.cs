using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Text.Json;
using System.Threading.Tasks;
using Unibase.Platform.Authorizations.Abstract;
using Unibase.Platform.Authorizations.Auths;
using Unibase.Platform.Data;
using Unibase.Platform.Entities.Infos;
using Unibase.Platform.Entities.Managers;
using Unibase.Platform.Forms.Infos;
using Unibase.Platform.Forms.Managers;
using Unibase.Platform.Logs.Managers;
using Unibase.Platform.Managers;
using Unibase.Platform.Objects.Abstract;
using Unibase.Platform.Packages.Infos;
using Unibase.Platform.Packages.Managers;
using Unibase.Platform.Query;
using Unibase.Platform.Query.Infos;
using Unibase.Platform.Query.Managers;
using Unibase.Platform.Records.Managers;
using Unibase.Platform.Schemas.Infos;
using Unibase.Platform.Schemas.Managers;
using Unibase.Platform.Utils;

namespace Welvivia.Managers
{
    internal partial class WelviviaManager : BaseManager, IWelviviaManager
    {
        /// <summary>
        /// Turns an uptime-monitor notification into a new server up-time log record, returning a
        /// 404-coded error response when the form is absent or the save reports an error.
        /// </summary>
        public async Task<ActionResponse> GetWelviviaPerformanceAsync(ActionRequest request, WelviviaPerformanceInfo Obj)
        {
            // Monitor and Heartbeat are round-tripped through JSON so their fields can be read by
            // key; a missing "name", "time" or "status" key throws KeyNotFoundException rather
            // than returning an error response.
            var Monitor = JsonSerializer.Serialize(Obj.Monitor);
            var Heartbeat = JsonSerializer.Serialize(Obj.Heartbeat);
            var parsedHeartbeat = JsonSerializer.Deserialize<Dictionary<string,object>>(Heartbeat);
            var parsedMonitor = JsonSerializer.Deserialize<Dictionary<string,object>>(Monitor);

            SelectRequest selrequest = SelectRequest.FromRequest(request);

            dynamic p = new ExpandoObject();
            p.name=parsedMonitor["name"].ToString();
            p.message =Obj.Msg;
            p.datetime=parsedHeartbeat["time"].ToString();
            p.status=parsedHeartbeat["status"].ToString();
            // Zero as the record id marks this as a new log entry to be created.
            p.serveruptimelogid=0;
  
            // The target form is looked up by this fixed name, so renaming the form breaks every
            // save.
            SelectResponse<Form> formResponse = await _formManager.GetFormAsync(selrequest, "Bizgaze_welvivia_Create_server_UP_Time_Log");

            if (formResponse.Result == null)
            {
                return ActionResponse.CreateErrorResponse("404", "Form Info doesn't exists");
            }
        
            var taskobj =  _formManager.SaveDynamicFormAsync(request, formResponse.Result.FormId, p, null, 0, true);
        
            var data = await taskobj;

            if (data.Status == ResponseStatus.Error)
                return ActionResponse.CreateErrorResponse("404", data.Message);
            
            return ActionResponse.CreateSuccessResponse("200", "Server UP Time Log Saved Successfully");
        }
    }
}
