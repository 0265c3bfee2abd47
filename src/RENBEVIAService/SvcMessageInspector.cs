/*
 * Checks an incoming request for a TokenID header in the empty namespace and rejects the call with
 * a FaultException unless its string value is non-empty and equals getToken(); all three failures
 * give the same message. Replies pass through unchanged.
 */
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using Microsoft.Win32;

namespace RENBEVIAService
{
    public class SvcMessageInspector : IDispatchMessageInspector
    {        
        public object AfterReceiveRequest(ref Message req, IClientChannel channel, InstanceContext instContext)
        {
            if (req.Headers.FindHeader("TokenID", "") == -1)
            {
                throw new FaultException("Invalid TokenID, Access Denied.");
            }

            string reqToken = req.Headers.GetHeader<string>("TokenID", "");

            if (string.IsNullOrEmpty(reqToken))
            {
                throw new FaultException("Invalid TokenID, Access Denied.");
            }

            if (reqToken != getToken())
            {
                throw new FaultException("Invalid TokenID, Access Denied.");
            }

            // The returned instance context becomes the correlation state for BeforeSendReply,
            // which ignores it.
            return instContext;
        }

        public void BeforeSendReply(ref Message reply, object CorrelationState)
        {
        }


        private string getToken()
        {
            return "{TOKEN-ID-PLACEHOLDER}";
        }

    }
}
