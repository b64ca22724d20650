// Stand-in for the host's audits_getaudits: the audit rows that stage changes write (unibase_audits),
// for the record whose versionguid the payload's refguid names, oldest first.
using System.Threading.Tasks;
using Newtonsoft.Json;
using Unibase.Core.Helpers;
using Unibase.Data;
using Unibase.Platform.Data;
using Unibase.Platform.Integrations.Requests;
using Unibase.Platform.Managers;

namespace Unibase.Platform.Services
{
    public static partial class Audits
    {
        public static async Task<ActionResponse> ExecuteAsync(ActionRequest request, string code, ExecuteService service)
        {
            var refGuid = DataCentre.Opt(service, "refguid");
            if (string.IsNullOrEmpty(refGuid))
                return ActionResponse.CreateErrorResponse("400", "refguid is required");
            var rows = await Db.TableAsync(request.Transaction, "select auditid, refguid, installedappid, oldstageid, stageid, message, createdby, createddate from unibase_audits where refguid = @g order by auditid",
                new[] { new Parameter("g", refGuid) });
            return ServiceState.Answer(JsonConvert.SerializeObject(rows.ToJson()));
        }
    }
}
