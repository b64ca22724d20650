using Bizgaze.CRM.Contacts.Infos;
using Bizgaze.Support.Infos;
using Welvivia.Infos;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Threading.Tasks;
using Unibase.Data.Expressions;
using Unibase.Data.Sql;
using Unibase.Platform.Data;
using Unibase.Platform.Managers;


namespace Welvivia.Managers
{
    internal partial class WelviviaManager : BaseManager, IWelviviaManager
    {

        public async Task<SelectResponse<Ticket>> GetSupportTicketByIdAsync(SelectRequest sRequest, long TicketId)
        {
            // Zero is rejected before any query and returned as a "404" error response rather than
            // thrown.
            if (TicketId == 0)
            {
                return SelectResponse<Ticket>.CreateErrorResponse("404", "Ticket id can't be zero");
            }

            sRequest.Filter(Exp.Eq(Ticket.Property.TICKETID.ToString(), TicketId));
            return await GetSingleAsync<Ticket>(sRequest);
        }

        public async Task<DataTable> GetStorageByIdAsync(SelectRequest sRequest, long StorageId)
        {
            // Selects straight from the storages table, not through the typed entity path.
            var select = new Select("bizgazewelvivia_storages").Where(Exp.Eq("storageid", StorageId));
            var param = select.GetParameters(SqlDialect.Default());
            return await GetDataTableAsync(sRequest, select, param);
        }

        public async Task<SelectResponse<Address>> GetAddressByOrgOrSpocAsync(SelectRequest sRequest, long ContactId)
        {
            var FExp = sRequest.Filter();

            var OrgContact = new Select("bizgazecrm_orgcontacts")
            .Columns("orgid")
            .Where(Exp.Eq("orgcontactid", ContactId));

            // Matches an address whose contactid equals ContactId (the Eq's third argument is
            // "spocid"), or one whose contactid is in the orgid column of orgcontacts rows where
            // orgcontactid equals ContactId. The clause is ANDed onto any filter already on the
            // request.
            FExp &= Exp.Or(Exp.Eq("contactid", ContactId, "spocid"), Exp.In("contactid", OrgContact));
            sRequest.Filter(FExp);

            return await GetSingleAsync<Address>(sRequest);
        }

        private static System.Threading.Timer _syncTimer;

        public ActionResponse SyncDataAsync(ActionRequest aRequest, bool Start)
        {
            // Due time zero runs GetVirtualMachinesAsync at once, then every five minutes. The
            // timer is kept in a static field so that it is not collected; the timer does not
            // await the sync's task, so ticks can overlap, and a sync that throws faults only its
            // own task.
            _syncTimer = new System.Threading.Timer(
                    e => GetVirtualMachinesAsync(aRequest, Start),
                    null,
                    TimeSpan.Zero,
                    TimeSpan.FromMinutes(5)
                );
            return null;
        }
    }
}
