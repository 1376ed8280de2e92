/*
 * Works out the state an item moves to when a user performs an action. It loads the state machine
 * for the item's type and applies the action to the current item and user status.
 */
using SelraNia.Common.Entities;
using SelraNia.Common.StateMachines;
using SelraNia.Common.Types;

namespace SelraNia.Server.Utilities
{
    public class StateMachineHelper
    {
        public static EntityState GetNextState(long typeID, StatusEnum itemStatus, StatusEnum userStatus, ActionName actionName, DocRightsEnum userRight)
        {
            // A typeID of 0 skips the template lookup and uses state machine 0; any other ID reads
            // the machine ID from that type's cached template.
            long stateMachineID = typeID == 0 ? 0 : TemplateCache.GetTemplate(typeID).StateMachineID;

            var stateMachine = StateMachineFactory.LoadMachine(stateMachineID);
            var entityState = new EntityState(stateMachine, itemStatus, userStatus);
            EntityAction action = new EntityAction(actionName, userRight);
            // The returned state is cast to EntityState, so the machine's GetNextState must yield
            // that type.
            return (EntityState)entityState.GetNextState(action);
        }
    }
}
