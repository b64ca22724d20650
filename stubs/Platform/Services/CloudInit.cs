// Stand-in for cloud-init scripts run on a VM (customcloudinit_*): writes the VM's user snippet
// (kind "dc.snippet", key "snippets/<vmid>-cloudinit.yml") that configvm's cicustom names.
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Unibase.Platform.Data;
using Unibase.Platform.Integrations.Requests;

namespace Unibase.Platform.Services
{
    public static partial class CloudInit
    {
        public static async Task<ActionResponse> ExecuteAsync(ActionRequest request, string code, ExecuteService service)
        {
            if (code != "customcloudinit_cloudinit")
                return ActionResponse.CreateErrorResponse("404", "No service " + code);
            string vmid = DataCentre.Opt(service, "vmid"), node = DataCentre.Opt(service, "node");
            var vm = await ServiceState.GetAsync(request, "dc.vm", vmid ?? "");
            if (vm == null || (string)vm["node"] != node)
                return ActionResponse.CreateErrorResponse("404", "VM " + vmid + " not found on node '" + node + "'");
            var snippet = "snippets/" + vmid + "-cloudinit.yml";
            var text = "#cloud-config\nhostname: " + DataCentre.Opt(service, "name") + "\npassword: " + DataCentre.Opt(service, "cipassword") +
                "\nnetwork: [" + DataCentre.Opt(service, "ipconfig0") + " via " + DataCentre.Opt(service, "privategatewayip") + ", " +
                DataCentre.Opt(service, "ipconfig1") + " via " + DataCentre.Opt(service, "publicgatewayip") + "]\nruncmd:\n" + DataCentre.Opt(service, "customscript");
            await ServiceState.SetAsync(request, "dc.snippet", snippet, new JObject { ["vmid"] = vmid, ["text"] = text });
            return ServiceState.Answer(new JObject { ["data"] = snippet });
        }
    }
}
