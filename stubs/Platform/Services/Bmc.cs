// Stand-in for the servers' BMCs (redfish_*): power state and mounted media.
// State: kind "bmc" key = the server's ilo {Power, Inserted, Image, Boot}. A BMC answers only at an
// address that some server row names as its ilo.
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Unibase.Data;
using Unibase.Platform.Data;
using Unibase.Platform.Integrations.Requests;
using Unibase.Platform.Managers;

namespace Unibase.Platform.Services
{
    public static partial class Bmc
    {
        public static async Task<ActionResponse> ExecuteAsync(ActionRequest request, string code, ExecuteService service)
        {
            var ilo = DataCentre.Opt(service, "ilourl") ?? "";
            if (await Db.ScalarAsync(request.Transaction, "select 1 from bizgazewelvivia_servers where ilo = @i", new[] { new Parameter("i", ilo) }) == null)
                return ActionResponse.CreateErrorResponse("503", "No BMC answers at '" + ilo + "'");
            // A BMC with no stored state is taken as powered on with nothing mounted, whereas a
            // real BMC reports the server's actual power and media.
            var bmc = await ServiceState.GetAsync(request, "bmc", ilo) ?? new JObject { ["Power"] = "On", ["Inserted"] = false, ["Image"] = null };
            switch (code)
            {
                case "redfish_getsysteminfo":
                    return ServiceState.Answer(new JObject { ["Power"] = bmc["Power"] });
                case "redfish_getmountstatus":
                    return ServiceState.Answer(new JObject { ["Inserted"] = bmc["Inserted"], ["Image"] = bmc["Image"] });
                case "redfish_actions":
                    var action = DataCentre.Opt(service, "action");
                    if (action != "On" && action != "ForceOff" && action != "ForceRestart")
                        return ActionResponse.CreateErrorResponse("400", "ResetType '" + action + "' is not allowed");
                    bmc["Power"] = action == "ForceOff" ? "Off" : "On";
                    break;
                case "redfish_hpejectmedia":
                    bmc["Inserted"] = false;
                    bmc["Image"] = null;
                    break;
                case "redfish_mountiso":
                    bmc["Inserted"] = true;
                    bmc["Image"] = DataCentre.Opt(service, "image");
                    break;
                case "redfish_updatebios":
                    bmc["Boot"] = JObject.FromObject(((System.Collections.Generic.IDictionary<string, object>)service.PayLoad)["Boot"]);
                    break;
                default:
                    return ActionResponse.CreateErrorResponse("404", "No service " + code);
            }
            await ServiceState.SetAsync(request, "bmc", ilo, bmc);
            return ServiceState.Answer(new JObject { ["Success"] = true });
        }
    }
}
