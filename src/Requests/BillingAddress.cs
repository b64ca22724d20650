/*
 * Request data for a billing address: the organization and contact it belongs to, city, phone, zip
 * code, first address line, currency, tax number and further ids. It holds no logic. Every member
 * is a plain read-write auto-property, so values arrive exactly as set.
 */
using Unibase.Platform.Data;

namespace Welvivia.Requests
{
    public class BillingAddress : BaseRequest
    {
        public int OrganizationType
        {
            get; set;
        }

        /// <summary>
        /// Each id is stored beside a separate name (organization, contact, city), and nothing here
        /// keeps a name in step with its id.
        /// </summary>
        public long OrganizationId
        {
            get; set;
        }
        public string OrganizationName
        {
            get; set;
        }
        public string ContactName
        {
            get; set;
        }
        public long ContactId
        {
            get; set;
        }
        public long CityId
        {
            get; set;
        }
        public string CityName
        {
            get; set;
        }
        public string PhoneNumber
        {
            get; set;
        }
        public string ZipCode
        {
            get; set;
        }
        public string AddressLine1
        {
            get; set;
        }
        public long CurrencyId
        {
            get; set;
        }
        public string TaxNo
        {
            get; set;
        }
        /// <summary>
        /// BillingInfoExists is only a stored flag; nothing in this class sets or reads it.
        /// </summary>
        public bool BillingInfoExists
        {
            get; set;
        }
        public long LobId
        {
            get;set;
        }
        public long GstIndetailId
        {
            get; set;
        }
    }
}
