using SelraNia.Common.Types;

namespace SelraNia.Common.StateMachines
{
    /// <summary>
    /// An action as a user with a given right on the item does it.
    /// </summary>
    public class EntityAction
    {
        public ActionName Name { get; private set; }

        public DocRightsEnum UserRight { get; private set; }

        public EntityAction(ActionName name, DocRightsEnum userRight)
        {
            Name = name;
            UserRight = userRight;
        }
    }
}
