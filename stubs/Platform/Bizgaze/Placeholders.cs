// Stand-in for the host's ERP modules (Bizgaze.*): types the plug-in names.
namespace Bizgaze.CRM.Contacts.Infos
{
    public partial class Contact
    {
        public long ContactId { get; set; }
        public string ContactName { get; set; }
        public string EmailAddress { get; set; }
        public string PhoneNumber { get; set; }
        public string UnibaseId { get; set; }
        public long UserId { get; set; }
        public bool IsRestrictedUser { get; set; }
    }
}

namespace Bizgaze.Transact.Inventory.Infos
{
    public class Stock { public long StockId { get; set; } public string SerialNo { get; set; } }
}
