using Bizgaze.CRM.Contacts.Infos;
using Bizgaze.CRM.Contacts.Managers;
using Bizgaze.Transact.Invoices.Managers;
using Bizgaze.Support.Managers;
using Unibase.Platform.Data;
using Unibase.Platform.Managers;
using Unibase.Platform.Series.Managers;
using Unibase.Platform.Forms.Managers;
using Unibase.Platform.Forms;

namespace Welvivia.Managers
{
    internal partial class WelviviaManager : BaseManager, IWelviviaManager
    {
        #region Dependancy Injections
        private readonly IFormManager _formManager;
        private readonly IContactManager _conatactManager;
        private readonly IInvoiceManager _invoiceManager;
        private readonly ISeriesManager _seriesManager;
        private readonly ITagManager _tagManager;
        private readonly ISupportManager _supportManager;         
        #endregion
    }       
}
