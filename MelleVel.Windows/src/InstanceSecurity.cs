using System.Security.AccessControl;
using System.Security.Principal;
using System.IO.Pipes;

namespace MelleVel.Windows
{
    // The objects below are secured by SID and never translate a SID into a
    // name. The pipe additionally denies NETWORK so that remote clients cannot
    // connect to it.
    internal static class InstanceSecurity
    {
        // Owner-only DACL: only the given user is granted access to the mutex.
        public static MutexSecurity CreateMutexSecurity(SecurityIdentifier user)
        {
            var security = new MutexSecurity();
            // No other entries are added, so access is limited to this SID.
            security.AddAccessRule(new MutexAccessRule(user, MutexRights.FullControl, AccessControlType.Allow));
            return security;
        }

        // Denies network logons outright and grants full control only to the
        // given user.
        public static PipeSecurity CreatePipeSecurity(SecurityIdentifier user)
        {
            var security = new PipeSecurity();
            // Deny entries are checked ahead of allow entries in a canonical DACL, so even the
            // user is refused when connecting over the network.
            security.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
                PipeAccessRights.FullControl, AccessControlType.Deny));
            security.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.FullControl, AccessControlType.Allow));
            return security;
        }

        // True only when the server end is owned by the expected SID — the guard
        // against a same-named pipe planted by another account.
        public static bool IsOwnedBy(PipeStream pipe, SecurityIdentifier user)
        {
            // A null or non-SID owner counts as not owned, so the check fails closed.
            var owner = pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
            return owner != null && owner.Equals(user);
        }
    }
}
