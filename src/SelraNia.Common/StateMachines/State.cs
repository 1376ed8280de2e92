namespace SelraNia.Common.StateMachines
{
    /// <summary>
    /// A state of a state machine, which an action leads on to a next state.
    /// </summary>
    public abstract class State
    {
        public StateMachine Machine { get; protected set; }

        public abstract State GetNextState(EntityAction action);
    }
}
