/*
 * Creates a named wait event, then replaces its access list with one rule that gives the world SID
 * full control, so that any account can open and signal it by name.
 */
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Genie.Pipes
{
    public class AclEvent : EventWaitHandle
    {
        public AclEvent(bool initialState, EventResetMode mode, string name)
            : base (initialState, mode, name)
        {
            var eventAcl = new EventWaitHandleSecurity();
            var everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            eventAcl.AddAccessRule(new EventWaitHandleAccessRule(everyone, EventWaitHandleRights.FullControl, AccessControlType.Allow));
            SetAccessControl(eventAcl);
        }
    }
}
