using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Text.Json;
using System.Threading.Tasks;
using Unibase.Platform.Data;
using Unibase.Platform.Forms.Infos;
using Unibase.Platform.Forms.Managers;
using Unibase.Platform.Managers;

namespace Welvivia.Managers
{
    internal partial class WelviviaManager : BaseManager, IWelviviaManager
    {
        /// <summary>
        /// Turns an uptime notification into a dynamic form record and saves it, returning a 200
        /// success or a 404 error response.
        /// </summary>
        public async Task<ActionResponse> SaveServerUptimeLogAsync(ActionRequest request, Welvivia.Requests.ServersUptimeLog Obj)
        {
            // Monitor and Heartbeat are serialized and then read back as dictionaries so their
            // fields can be read by key whatever their runtime type; a missing "name", "time" or
            // "status" key throws KeyNotFoundException.
            var Monitor = JsonSerializer.Serialize(Obj.Monitor);
            var Heartbeat = JsonSerializer.Serialize(Obj.Heartbeat);
            var parsedHeartbeat = JsonSerializer.Deserialize<Dictionary<string,object>>(Heartbeat);
            var parsedMonitor = JsonSerializer.Deserialize<Dictionary<string,object>>(Monitor);

            SelectRequest selrequest = SelectRequest.FromRequest(request);

            // Each property set on the ExpandoObject is passed to the dynamic form save as one
            // field value.
            dynamic uptimeLog = new ExpandoObject();
            uptimeLog.name=parsedMonitor["name"].ToString();
            uptimeLog.message =Obj.Msg;
            uptimeLog.datetime=parsedHeartbeat["time"].ToString();
            uptimeLog.status=parsedHeartbeat["status"].ToString();
            uptimeLog.serveruptimelogid=0;
  
            SelectResponse<Form> formResponse = await _formManager.GetFormAsync(selrequest, "Bizgaze_welvivia_Create_server_UP_Time_Log");

            // When the form looked up by its fixed name is not found, nothing is saved and a 404
            // error is returned.
            if (formResponse.Result == null)
            {
                return ActionResponse.CreateErrorResponse("404", "Form Info doesn't exists");
            }
        
            var data = await _formManager.SaveDynamicFormAsync(request, formResponse.Result.FormId, uptimeLog, null, 0, true);

            // A failed save is also reported with code 404, carrying the save's own message.
            if (data.Status == ResponseStatus.Error)
                return ActionResponse.CreateErrorResponse("404", data.Message);
            
            return ActionResponse.CreateSuccessResponse("200", "Server UP Time Log Saved Successfully");
        }
    }
}
