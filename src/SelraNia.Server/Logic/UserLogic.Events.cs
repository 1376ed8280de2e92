/*
 * Declares the create and update hooks on UserLogic. Before-events carry the requested data in
 * cancellable args, and after-events carry the resulting User entity. SetUserDetails raises the
 * update pair, and a before-handler that sets Cancel aborts the update with a LogicException.
 */
namespace SelraNia.Server.Logic
{
    public partial class UserLogic
    {
        public delegate void BeforeCreateUserEventHandler(object sender, BeforeCreateUserEventArgs args);
        public event BeforeCreateUserEventHandler OnBeforeCreateUser;

        public delegate void AfterCreateUserEventHandler(object sender, AfterCreateUserEventArgs args);
        public event AfterCreateUserEventHandler OnAfterCreateUser;

        public delegate void BeforeUpdateUserEventHandler(object sender, BeforeUpdateUserEventArgs args);
        public event BeforeUpdateUserEventHandler OnBeforeUpdateUser;

        public delegate void AfterUpdateUserEventHandler(object sender, AfterUpdateUserEventArgs args);
        public event AfterUpdateUserEventHandler OnAfterUpdateUser;

    }
}
