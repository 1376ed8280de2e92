/*
 * Reports recipient addresses that matched no user. The unresolved list is both joined into the
 * message and kept in Unresolved, and it travels through serialization under the key "Unresolved".
 */
using System;
using System.Runtime.Serialization;

namespace SelraNia.Common.Logging
{
	/// <summary>E-mail addresses that no principal has (DataUtil resolving recipients by address).</summary>
	[Serializable]
	public class ResolveException : LogicException
	{
		public ResolveException(string[] unresolved)
			: base("These addresses belong to no user: " + string.Join(", ", unresolved ?? new string[0]), ServerErrorCodes.GeneralError)
		{
			// A null list becomes an empty array here, as it does in the message, so Unresolved is
			// not null after this constructor.
			Unresolved = unresolved ?? new string[0];
		}

		protected ResolveException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			Unresolved = (string[])info.GetValue("Unresolved", typeof(string[]));
		}

		public string[] Unresolved { get; private set; }

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			info.AddValue("Unresolved", Unresolved);
		}
	}
}
