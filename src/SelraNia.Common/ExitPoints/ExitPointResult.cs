/*
 * An immutable result: status, value and reason are set only through the constructors.
 */
namespace SelraNia.Common.ExitPoints
{
    /// <summary>The result a module returns: its status, the reason (shown when it cancels) and its value.</summary>
    public class ExitPointResult<T> : IExitPointResult<T>
    {
        public ExitPointResult(ExitPointStatus status)
            : this(status, default(T), null)
        {
        }

        public ExitPointResult(ExitPointStatus status, T value)
            : this(status, value, null)
        {
        }

        public ExitPointResult(ExitPointStatus status, T value, string reason)
        {
            Status = status;
            Value = value;
            Reason = reason;
        }

        public ExitPointStatus Status { get; private set; }

        public string Reason { get; private set; }

        public T Value { get; private set; }

        /// <summary>
        /// Value is the type's default and Reason is null.
        /// </summary>
        public static ExitPointResult<T> Continue()
        {
            return new ExitPointResult<T>(ExitPointStatus.Continue);
        }

        /// <summary>
        /// Value stays default. Statuses such as Alter or EditResult need the three-argument
        /// constructor.
        /// </summary>
        public static ExitPointResult<T> Cancel(string reason)
        {
            return new ExitPointResult<T>(ExitPointStatus.Cancel, default(T), reason);
        }
    }
}
