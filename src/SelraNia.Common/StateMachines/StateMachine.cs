/*
 * Keeps the transitions of one machine ID in a list, filled by chained Add calls or through the
 * Transitions list, and answers which transition an action takes from an item status and user
 * status. Null filter fields match any value, and null target fields leave that status unchanged.
 * FindTransition keeps the matching transitions and returns the one with the highest specificity
 * score, or null when none matches.
 */
using System.Collections.Generic;
using System.Linq;

using SelraNia.Common.Types;

namespace SelraNia.Common.StateMachines
{
    /// <summary>
    /// The transitions of an item's life cycle: for an action (done with a right, or any right), from an item
    /// status and a user status (or any), to a new item status and user status (or unchanged).
    /// The most specific transition that matches wins.
    /// </summary>
    public class StateMachine
    {
        public class Transition
        {
            public ActionName Action { get; set; }

            public DocRightsEnum? Right { get; set; }

            public StatusEnum? FromItemStatus { get; set; }

            public StatusEnum? FromUserStatus { get; set; }

            public StatusEnum? ToItemStatus { get; set; }

            public StatusEnum? ToUserStatus { get; set; }

            internal int Specificity
            {
                // The weights 4, 2 and 1 give every wildcard combination its own score from 0 to
                // 7, so a set right outranks any status filters: Right alone scores 4 and beats
                // FromItemStatus plus FromUserStatus, which score 3.
                get { return (Right.HasValue ? 4 : 0) + (FromItemStatus.HasValue ? 2 : 0) + (FromUserStatus.HasValue ? 1 : 0); }
            }

            internal bool Matches(StatusEnum itemStatus, StatusEnum userStatus, EntityAction action)
            {
                return Action == action.Name
                    && (!Right.HasValue || Right.Value == action.UserRight)
                    && (!FromItemStatus.HasValue || FromItemStatus.Value == itemStatus)
                    && (!FromUserStatus.HasValue || FromUserStatus.Value == userStatus);
            }
        }

        private readonly List<Transition> _transitions = new List<Transition>();

        public long ID { get; private set; }

        public StateMachine(long id)
        {
            ID = id;
        }

        /// <summary>
        /// This is the live list, so transitions added here are found by FindTransition just as
        /// those added through Add.
        /// </summary>
        public IList<Transition> Transitions
        {
            get { return _transitions; }
        }

        public StateMachine Add(ActionName action, DocRightsEnum? right, StatusEnum? fromItemStatus, StatusEnum? fromUserStatus,
            StatusEnum? toItemStatus, StatusEnum? toUserStatus)
        {
            _transitions.Add(new Transition
            {
                Action = action,
                Right = right,
                FromItemStatus = fromItemStatus,
                FromUserStatus = fromUserStatus,
                ToItemStatus = toItemStatus,
                ToUserStatus = toUserStatus
            });
            // Returning the machine lets Add calls be chained.
            return this;
        }

        public Transition FindTransition(StatusEnum itemStatus, StatusEnum userStatus, EntityAction action)
        {
            // OrderByDescending is a stable sort, so of several matches with equal specificity the
            // one added first wins.
            return _transitions.Where(t => t.Matches(itemStatus, userStatus, action))
                .OrderByDescending(t => t.Specificity)
                .FirstOrDefault();
        }
    }
}
