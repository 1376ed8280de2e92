/*
 * Cancellable event data for a pending update, carrying the target user ID and the requested
 * UserDetails. SetUserDetails raises it before any validation, so Details may still fail later
 * checks.
 */
namespace SelraNia.Server.Logic
{
    public class BeforeUpdateUserEventArgs : CancellableEventArgs
    {
        SelraNia.Common.Types.UserDetails details;
        long userID;

        public BeforeUpdateUserEventArgs(long userID, SelraNia.Common.Types.UserDetails userDetails)
        {
            this.userID = userID;
            this.details = userDetails;
        }

        public SelraNia.Common.Types.UserDetails Details
        {
            get { return details; }
        }

        public long UserID
        {
            get { return userID; }
        }
    }
}
