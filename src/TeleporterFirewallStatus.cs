/*
 * Holds two separate flags, allowed and blocked, plus a message, all set once by the constructor
 * and exposed through private-set properties.
 */
namespace Toolbox
{
    internal sealed class TeleporterFirewallStatus
    {
        internal TeleporterFirewallStatus(bool isAllowed, bool isBlocked, string message)
        {
            IsAllowed = isAllowed;
            IsBlocked = isBlocked;
            Message = message;
        }

        internal bool IsAllowed { get; private set; }
        internal bool IsBlocked { get; private set; }
        internal string Message { get; private set; }
    }
}
