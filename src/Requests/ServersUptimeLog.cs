/*
 * Request shape for a server uptime log entry. Heartbeat and Monitor are typed object, so any
 * payload can bind to them, and Msg holds text.
 */
using System;
using Unibase.Platform.Data;

namespace Welvivia.Requests
{
    public class ServersUptimeLog : BaseRequest, IRequest
    {
        public object Heartbeat
        {
            get; set;
        }

        public object Monitor
        {
            get; set;
        }
        public string Msg
        {
            get; set;
        }

        public ActionResponse Validate(ActionRequest request)
        {
            throw new NotImplementedException();
        }
    }
}
