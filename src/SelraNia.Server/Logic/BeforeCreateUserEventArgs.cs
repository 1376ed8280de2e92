/*
 * Cancellable event data holding the requested CreateUserStruct before the user exists; handlers
 * read Details and may cancel through the base class.
 */
namespace SelraNia.Server.Logic
{
    public class BeforeCreateUserEventArgs : CancellableEventArgs
    {
        SelraNia.Common.Types.CreateUserStruct details;

        public BeforeCreateUserEventArgs(SelraNia.Common.Types.CreateUserStruct details)
        {
            this.details = details;
        }

        public SelraNia.Common.Types.CreateUserStruct Details
        {
            get { return details; }
        }
    }
}
