using System;
using System.Collections;
using System.Data.SqlClient;

namespace SelraNia.Server.Data
{
	public class CommandPool
	{
		private SqlCommand prototype;
		private ArrayList commands = new ArrayList();
		private string name;

		#region Constructors
		/// <summary>
		/// Creates pooled command handler.
		/// </summary>
		/// <param name="name">Pool's name. All pools should have unique names. Pool performance counters instance name is built from pool's name.</param>
		/// <param name="prototype">The SqlCommand prototype used to create new commands, when there are none in the pool.</param>
		public CommandPool(string name, SqlCommand prototype)
		{
			this.name = name;
			this.prototype = prototype;
		}
		#endregion

		#region Methods

		public PooledCommand GetCommand()
		{
			PooledCommand cmd = null;
			// Count is read outside the lock only as a shortcut; the scan itself runs under the
			// lock.
			if(commands.Count > 0)
			{
				lock(commands)
				{
					// Scans newest first and removes every entry it visits, so references to
					// collected commands are dropped along the way.
					for (int i = commands.Count -1; i >= 0 ; i--)
					{
						WeakReference weakRef = (WeakReference)commands[i];
						cmd =(PooledCommand)weakRef.Target;	
						commands.RemoveAt(i);
						if(cmd != null)
							break;
					}

				}
			}
			if(cmd == null)
			{
				cmd = new PooledCommand(this);
			}
			// Each handed-out command joins the current context's transaction; releaseCommand
			// clears it again.
			using(ConnectionContext transactionContext = ConnectionContext.Current)
			{
				cmd.Command.Transaction = transactionContext.Transaction;
			}
			return cmd;
		}

		internal void releaseCommand(PooledCommand cmd)
		{
			lock(commands)
			{
				cmd.Command.Transaction = null;
				// Held weakly, so the GC can reclaim idle pooled commands.
				commands.Add(new WeakReference(cmd));
			}
		}

		#endregion

		// hide prototype's by-reference usage..
		internal SqlCommand Prototype
		{
			get {return prototype;}
		}

		public String Name
		{
			get {return name;}
			set {name = value;}
		}

	}
}
