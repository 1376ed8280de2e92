/*
 * Keeps one reference-counted database context per thread, holding a lazily created connection, a
 * nestable transaction, the entities cached while that transaction runs and a distribution
 * collection sent on commit. Each read of Current returns the thread's context with its count
 * raised, so it must be paired with Dispose, usually through a using block. The last Dispose rolls
 * back any open transaction, closes the connection and unregisters the thread. Open/Close and
 * BeginTransaction/Commit are counted the same way, so only the outermost pair actually opens,
 * closes, starts or commits.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using SelraNia.Common.Cache;
using SelraNia.Common.Config;
using SelraNia.Common.Logging;
using SelraNia.Server.Logic;

namespace SelraNia.Server.Data
{
	public class ConnectionContext : IDisposable
	{
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private static Dictionary<Thread, ConnectionContext> threadContext = new Dictionary<Thread, ConnectionContext>();
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private static object syncRoot = new object();

		private Thread ownerThread;
		private int instanceCount;
		private int connectionCount;
		private int transactionCount;
		private long transactionID;
		private DistributionCollection distributionCollection;
		private Dictionary<IEntityCache, List<long>> cachedItemsByCache;

		private SqlConnection connection;
		[DllImport("kernel32.dll")]
		static extern int GetCurrentThreadId();
		/// <summary>
		/// The connection is created on first use from the configured connection string but is not
		/// opened here; Open or the command helpers open it.
		/// </summary>
		private SqlConnection Connection
		{
			get
			{
				if(connection == null)
				{
					DebugLog("New connection was created.");

					connection = new SqlConnection(GlobalSettings.DBS.SelraNia);
				}

				return connection;
			}
		}

		private SqlTransaction transaction;

		private ConnectionContext(Thread ownerThread)
		{
			this.ownerThread = ownerThread;
			
			this.instanceCount = 1;
			this.connectionCount = 0;
			this.transactionCount = 0;
			UpdateTransactionID();
			this.distributionCollection = new DistributionCollection();
			this.cachedItemsByCache = new Dictionary<IEntityCache, List<long>>();
		}

		public static ConnectionContext Current
		{
			get
			{
				ConnectionContext context;
				lock(syncRoot) threadContext.TryGetValue(Thread.CurrentThread, out context);

				if(context != null)
				{
					// An existing context gains a reference. Its transaction ID is refreshed only
					// when no transaction is open, so the ID stays fixed for the life of a
					// transaction.
					Interlocked.Increment(ref context.instanceCount);
					DebugLog("Instance count was incremented to {0}.", context.instanceCount);
					if(context.transactionCount == 0)
					{
						context.UpdateTransactionID();
					}

					
					return context;
				}
				else
				{
					DebugLog("New context was created.");
					// A new context starts with one reference, which belongs to this caller.
					context = new ConnectionContext(Thread.CurrentThread);
					lock(syncRoot)
					{
						threadContext[context.ownerThread] = context;
					}
					return context;
				}
			}
		}

		public static int ThreadCount
		{
			[DebuggerNonUserCode]
			get { return threadContext.Count; }
		}

		public int InstanceCount
		{
			[DebuggerNonUserCode]
			get 
			{
				return instanceCount;
			}
		}

		public int ConnectionCount
		{
			[DebuggerNonUserCode]
			get
			{
				return connectionCount;
			}
		}

		public int TransactionCount
		{
			[DebuggerNonUserCode]
			get
			{
				return transactionCount;
			}
		}

		internal SqlTransaction Transaction
		{
			[DebuggerNonUserCode]
			get
			{
				return transaction;
			}
		}

		public long TransactionID
		{
			[DebuggerNonUserCode]
			get
			{
				return transactionID;
			}
		}

		public bool InTransaction
		{
			[DebuggerNonUserCode]
			get
			{
				return transaction != null;
			}
		}

		public SqlCommand CreateCommand()
		{
			SqlCommand command = this.Connection.CreateCommand();
			//bind command to current open transaction
			command.Transaction = transaction;
			return command;
		}

		public void BindCommand(SqlCommand command)
		{
			command.Connection = Connection;
		}

		public void BeginTransaction()
		{
			BeginTransaction(null);
		}
		/// <summary>
		/// Nested calls only raise the count. The first call starts a real SqlTransaction at
		/// RepeatableRead on this connection, which must already be open, and names given on later
		/// calls are ignored.
		/// </summary>
		public void BeginTransaction(string transactionName)
		{
			transactionCount++;
			if(transaction != null)
			{
				DebugLog("Transaction count was incremented to {0}.", transactionCount);
				return;
			}

			DebugLog("New transaction '{0}' was created.", transactionName);

			if(string.IsNullOrEmpty(transactionName))
				transaction = Connection.BeginTransaction(IsolationLevel.RepeatableRead);
			else
				transaction = Connection.BeginTransaction(IsolationLevel.RepeatableRead, transactionName);
		}

		public void FinishTransaction()
		{
			FinishTransaction(true);
		}

		/// <summary>
		/// Ends one nesting level without committing; with drop set, reaching level zero disposes
		/// the transaction uncommitted. Nothing happens when no transaction exists.
		/// </summary>
		public void FinishTransaction(bool drop)
		{
			if(transaction != null)
			{
				transactionCount--;
				if (drop && transactionCount == 0)
				{
					transaction.Dispose();
					transaction = null;
				}
			}
		}

		public void Commit()
		{

			// Inner commits only lower the level. For example, after two BeginTransaction calls
			// the first Commit leaves level 1 and the second one commits.
			transactionCount--;
			if(transaction == null)
				throw new InvalidOperationException("Commit called with no transaction exists.");

			if(transactionCount == 0)
			{
				DebugLog("Transaction was commited.");
				try
				{
					transaction.Commit();
					transaction.Dispose();
				}
				catch
				{
					throw;	
				}
				finally
				{
					transaction = null;
					// Runs whether the commit succeeds or throws, and evicts from their caches the
					// entities recorded by MarkEntityCached during the transaction.
					UncacheTransactionEntities();				
				}
				
				// Reached only after a successful commit, so the collected distributions go out
				// only for committed work.
				StandAloneLogic.AddParentActivity(this);
				distributionCollection.Distribute();
			}
			else
			{
				DebugLog("Transaction count was decremented to {0}.", transactionCount);
			}
		}

		public void Rollback()
		{
			// A rollback ends every nesting level at once. Failures are logged rather than thrown,
			// and cached entities are evicted just as on commit.
			transactionCount = 0;
			if(transaction == null)
				throw new InvalidOperationException("Rollback called with no transaction exists.");

			DebugLog("Transaction was rolled back.");
			try
			{
				transaction.Rollback();
				transaction.Dispose();
			}
			catch (Exception ex)
			{
				Log.GetLog().Error("Failed to rollback transaction.", ex);
			}
			finally
			{
				transaction = null;
				UncacheTransactionEntities();
			}
		}

		public void Open()
		{
			// Open and Close are counted as well; for example, two Open calls need two Close calls
			// before the connection closes.
			connectionCount++;
			if(Connection.State != ConnectionState.Open)
			{
				DebugLog("Connection was openned.");
				Connection.Open();
			}
			else
			{
				DebugLog("Connection count was icremented to {0}.", connectionCount);
			}
		}

		public void Close()
		{
			connectionCount--;
			if(connectionCount == 0)
			{
				DebugLog("Connection was closed.");
				Connection.Close();
			}
			else
			{
				DebugLog("Connection count was decremented to {0}.", connectionCount);
			}
		}

		internal void MarkEntityCached(IEntityCache cache, long entityID)
		{
			// Nothing is recorded outside a transaction. Inside one, each cache gets a list of
			// distinct IDs to evict when the transaction ends.
			if (transaction == null)
				return;

			if(!cachedItemsByCache.ContainsKey(cache))
			{
				cachedItemsByCache.Add(cache, new List<long>());
			}
			if(!cachedItemsByCache[cache].Contains(entityID))
			{
				cachedItemsByCache[cache].Add(entityID);
			}
		}

		public static DistributionCollection GetDistributionCollection()
		{
			ConnectionContext context;

			lock(syncRoot) threadContext.TryGetValue(Thread.CurrentThread, out context);

			// Reuses the thread's context without adding a reference. When none exists, Current
			// creates one, and this method does not release that single reference.
			if(context == null)
				context = ConnectionContext.Current;

			return context.distributionCollection;				
		}

		private void UpdateTransactionID()
		{
			this.transactionID = DateTime.Now.Ticks;
		}

		private void UncacheTransactionEntities()
		{
			foreach(IEntityCache cache in cachedItemsByCache.Keys)
			{
				cache.Remove(cachedItemsByCache[cache].ToArray());
			}
		}

		private static void DebugLog(string message)
		{
			string prefix = CreateDebugPrefix();			
			ServerDebug.Log(DebugFlags.Transactions, prefix + message);
		}

		private static void DebugLog(string format, params object[] args)
		{
			string prefix = CreateDebugPrefix();
			ServerDebug.Log(DebugFlags.Transactions, prefix + format, args);
		}


		private static string CreateDebugPrefix()
		{
			return string.Format("ConnectionContext - thread #{0}: ", Thread.CurrentThread.ManagedThreadId);
		}

		public void Dispose()
		{
			Interlocked.Decrement(ref instanceCount);

			// Cleanup runs only when the last reference is released. Errors while ending the
			// transaction or closing the connection are logged, so the remaining steps still run.
			if(instanceCount <= 0)
			{
				if(transaction != null)
				{
					try
					{
						// A transaction with no connection is only reported, with the current
						// stack trace; one that is still attached to a connection is rolled back.
						if (transaction.Connection == null)
						{
							Log.GetLog().Warn("Transaction is not completed: " + Environment.StackTrace);
						}
						else
						{
							DebugLog("Rolling back transaction...");
							transaction.Rollback();
						}
						transaction.Dispose();
					}
					
					catch(Exception ex)
					{
						Log.GetLog().Error("Failed to finalize transaction.", ex);
					}
					transaction = null;
					DebugLog("Transaction was disposed.");
				}
			
				if(connection != null)
				{
					try
					{
						if(connection.State != ConnectionState.Closed)
						{
							DebugLog("Closing open connection...");
							connection.Close();
						}
						connection.Dispose();
					}
					catch(Exception ex)
					{
						Log.GetLog().Error("Failed to finalize connection.", ex);
					}
					connection = null;
					DebugLog("Connection was disposed.");
				}

				lock(syncRoot)
				{
					threadContext.Remove(ownerThread);
					if(threadContext.Count > 0)
					{
						// The keys are copied first because entries cannot be removed while the
						// dictionary is being enumerated; contexts of threads that have ended are
						// dropped here.
						Thread[] threadsList = new Thread[threadContext.Keys.Count];
						threadContext.Keys.CopyTo(threadsList, 0);
						foreach(Thread thread in threadsList)
						{
							if(!thread.IsAlive)
							{
								DebugLog("Removing dead thread #{0}.", thread.ManagedThreadId);
								threadContext.Remove(thread);
							}
						}
					}
				}
				DebugLog("Context was disposed.");
			}
			else
			{
				DebugLog("Instance count was decremented to {0}.", instanceCount);
			}
		}
	}
}
