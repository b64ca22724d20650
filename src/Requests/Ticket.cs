/*
 * Request for a support ticket: its own id, the ids of the contact, group, priority and issue it
 * refers to, and free-text description.
 */
using System;
using Unibase.Platform.Data;

namespace Welvivia.Requests
{
    public class Ticket : BaseRequest, IRequest
    {
        public long TicketId { get; set; }
        public long ContactId
        {
            get; set;
        }

        public long TicketGroupId
        {
            get; set;
        }
        public long PriorityId
        {
            get; set;
        }
        public long TicketIssueId
        {
            get; set;
        }

        public string Description
        {
            get;set;
        }
        /// <summary>
        /// Documents is typed object, so its shape is set by whatever binds the request, not by
        /// this class.
        /// </summary>
        public object Documents
        {
            get; set;
        }

        public ActionResponse Validate(ActionRequest request)
        {
            throw new NotImplementedException();
        }
    }
}
