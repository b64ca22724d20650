// Stand-in for the host's hireserverinternal_createfirewallgroups: saves the firewall-group form through
// the form engine, so the form's providers run.
using System.Threading.Tasks;
using Unibase.Dependency;
using Unibase.Platform.Data;
using Unibase.Platform.Forms.Managers;
using Unibase.Platform.Integrations.Requests;

namespace Unibase.Platform.Services
{
    public static partial class FirewallGroups
    {
        public const string Form = "Bizgaze_WelviVia_Servers_FirewallGroups_App_FirewallGroups_CreateForm";

        public static async Task<ActionResponse> ExecuteAsync(ActionRequest request, string code, ExecuteService service)
        {
            var forms = DependencyConfig.Resolve<IFormManager>();
            var form = await forms.GetFormAsync(SelectRequest.FromRequest(request), Form);
            if (form.Status != ResponseStatus.Success)
                return ActionResponse.CreateErrorResponse(form.Code, form.Message);
            return await forms.SaveDynamicFormAsync(request, form.Result.FormId, service.PayLoad);
        }
    }
}
