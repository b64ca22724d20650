// Stand-in for the firewall (pfsense_*): rules are rows "fw.rule" (key firewall-url/tracker), the NAT
// port-forwards of a firewall one row "fw.nat" (key firewall-url, state {data: [entries]}), addressed
// by their place in that list as pfSense does. Answers take pfSense's {code, status, message, data} shape.
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Unibase.Platform.Data;
using Unibase.Platform.Integrations.Requests;

namespace Unibase.Platform.Services
{
    public static partial class Firewall
    {
        public static async Task<ActionResponse> ExecuteAsync(ActionRequest request, string code, ExecuteService service)
        {
            var body = JObject.FromObject(service.PayLoad);
            string url = (string)body["url"], tracker = (string)body["tracker"];
            var nat = await ServiceState.GetAsync(request, "fw.nat", url) ?? new JObject { ["data"] = new JArray() };
            var entries = (JArray)nat["data"];
            switch (code)
            {
                case "pfsense_getnatrule":
                    return ServiceState.Answer(Reply(entries));
                case "pfsense_deletenatportforward":
                    if (!int.TryParse(tracker, out var index) || index < 0 || index >= entries.Count)
                        return ActionResponse.CreateErrorResponse("404", "Port forward not found");
                    var removed = entries[index];
                    entries.RemoveAt(index);
                    await ServiceState.SetAsync(request, "fw.nat", url, nat);
                    return ServiceState.Answer(Reply(removed));
                case "pfsense_deleterule":
                    var rule = await ServiceState.GetAsync(request, "fw.rule", url + "/" + tracker);
                    if (rule == null)
                        return ActionResponse.CreateErrorResponse("404", "Rule not found");
                    await ServiceState.DeleteAsync(request, "fw.rule", url + "/" + tracker);
                    return ServiceState.Answer(Reply(rule));
            }
            return ActionResponse.CreateErrorResponse("404", "No service " + code);
        }

        private static JObject Reply(JToken data) => new JObject { ["status"] = "ok", ["code"] = 200, ["return"] = 0, ["message"] = "Success", ["data"] = data };
    }
}
