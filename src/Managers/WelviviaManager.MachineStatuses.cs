using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Unibase.Helpers.FileHelper;
using Unibase.Platform.Data;
using Unibase.Platform.Managers;

namespace Welvivia.Managers
{
    internal partial class WelviviaManager : BaseManager, IWelviviaManager
    {
        public async Task<ActionResponse<object>> GetMachineList(Request request, IDictionary<string, dynamic> Obj)
        {
            var req = SelectRequest.FromRequest(request);
            var machineids = Obj["machineids"].ToString();
            var machineidlist = System.Text.Json.JsonSerializer.Deserialize(machineids, typeof(List<string>));
            Dictionary<long, int> refStatusIds = new Dictionary<long, int>();
            // An empty list, or one whose first entry is empty, skips every lookup and returns an
            // empty map with code 200.
            if (machineidlist.Count > 0 && !string.IsNullOrEmpty(machineidlist[0]))
            {
                for (int i = 0; i < machineidlist.Count; i++)
                {
                    // Lookups run one at a time, in list order, so the error names the first
                    // missing id; each takes a request of its own, as the lookup adds its id to the
                    // request's filter.
                    var response = await GetMachineByMachineIdAsync(SelectRequest.FromRequest(request), Convert.ToInt64(machineidlist[i]));
                    if (response.Result == null)
                    {
                        // Stops at the first missing machine and returns no partial map.
                        return ActionResponse<object>.CreateErrorResponse("404", "machineInfo Does not exist with machineId:" + machineidlist[i]);
                    }
                    // A repeated id sets the same key again.
                    refStatusIds[Convert.ToInt64(machineidlist[i])] = Convert.ToInt32(response.Result.RefStatusId);
                }
            }
            return ActionResponse<object>.CreateSuccessResponse("200", refStatusIds);
        }
    }
}
