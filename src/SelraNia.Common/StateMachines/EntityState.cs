using SelraNia.Common.Types;

namespace SelraNia.Common.StateMachines
{
    /// <summary>
    /// The state of an item for one user: the item's status and the user's status on it.
    /// </summary>
    public class EntityState : State
    {
        public StatusEnum ItemStatus { get; private set; }

        public StatusEnum UserStatus { get; private set; }

        public EntityState(StateMachine machine, StatusEnum itemStatus, StatusEnum userStatus)
        {
            Machine = machine;
            ItemStatus = itemStatus;
            UserStatus = userStatus;
        }

        /// <summary>
        /// The state the action leads to; the same state when the machine has no transition for it.
        /// </summary>
        public override State GetNextState(EntityAction action)
        {
            StateMachine.Transition transition = Machine == null ? null : Machine.FindTransition(ItemStatus, UserStatus, action);
            if (transition == null)
            {
                return new EntityState(Machine, ItemStatus, UserStatus);
            }

            return new EntityState(Machine,
                transition.ToItemStatus.HasValue ? transition.ToItemStatus.Value : ItemStatus,
                transition.ToUserStatus.HasValue ? transition.ToUserStatus.Value : UserStatus);
        }

        public override string ToString()
        {
            return ItemStatus + "/" + UserStatus;
        }
    }
}
