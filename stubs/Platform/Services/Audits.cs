// Stand-in for the host's audits_getaudits: the audit rows that stage changes write.
using System.Threading.Tasks;
using Unibase.Platform.Data;
using Unibase.Platform.Integrations.Requests;

namespace Unibase.Platform.Services
{
    public static partial class Audits
    {
        public static async Task<ActionResponse> ExecuteAsync(ActionRequest request, string code, ExecuteService service)
        {
            return ActionResponse.CreateErrorResponse("404", "No service " + code);
        }
    }
}
