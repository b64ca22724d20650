// Stand-in for the host's ERP modules (Bizgaze.*): types the plug-in names.
namespace Bizgaze.CRM.Contacts.Infos
{
    public class Contact { public long ContactId { get; set; } public string ContactName { get; set; } }
}

namespace Bizgaze.Transact.Inventory.Infos
{
    public class Stock { public long StockId { get; set; } }
}
