using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.Security.AccessControl;
using System.ServiceModel;

namespace RENBEVIAService
{
    /// <summary>
    /// Runs on every WCF operation; returning false makes WCF reject the call with access denied.
    /// </summary>
    public class SvcAuthorizationMgr : ServiceAuthorizationManager
    {
        protected override bool CheckAccessCore(OperationContext operationContext)
        {
            SecurityIdentifier thisUserSID = WindowsIdentity.GetCurrent().User;
            SecurityIdentifier otherUserSID = operationContext.ServiceSecurityContext.WindowsIdentity.User;

            // Make sure host SID and Client SID are not null.             

            if (thisUserSID == null || otherUserSID == null)
            {
                // A missing SID on either side denies the call.
                return false;
            }

            return !thisUserSID.Equals(otherUserSID); // Caller must be a different user.
        }
    }
}
