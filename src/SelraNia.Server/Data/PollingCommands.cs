/*
 * Runs four stored procedures for a polling queue. Two add and remove entries keyed by principal,
 * delegate and entity IDs, one reads the updates for a single principal into a new PollingDataSet,
 * and one reloads a caller's EntityIDDataSet. On the first call, each public method builds a
 * prototype SqlCommand under a shared lock and stores it in a static CommandPool. After that, each
 * call checks its arguments, borrows a PooledCommand, fills in the parameters and runs it through
 * CommandUtils. The pools are static fields, so every caller in the process shares them.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using SelraNia.Common.DataSets;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;

namespace SelraNia.Server.Data
{
    public class PollingCommands : BaseCommands
    {
        /// <summary>
        /// One lock object guards the lazy setup of all four pools below.
        /// </summary>
        private static object synRoot = new Object();

        /// <summary>
        /// There is one pool per stored procedure. Each stays null until its method first runs, and
        /// is then reused by every later call.
        /// </summary>
        private static CommandPool poolEntryAdd = null;
        private static CommandPool poolEntryRemove = null;
        private static CommandPool poolGetUpdates = null;
        private static CommandPool poolGetEntries = null;

        /// <summary>
        /// The bare names also serve as the pool names. GetFullName adds the schema, for example
        /// "PollingEntryAdd" becomes "dbo.[PollingEntryAdd]".
        /// </summary>
        private sealed class Procedures
        {
            internal const string PollingEntryAdd = "PollingEntryAdd";
            internal const string PollingEntryRemove = "PollingEntryRemove";
            internal const string PollingGetUpdates = "PollingGetUpdates";
            internal const string PollingGetEntries = "PollingGetEntries";

            internal static string GetFullName(string procedure)
            {
                return string.Format("dbo.[{0}]", procedure);
            }
        }

        private sealed class Columns
        {
            internal const string PrincipalID = "PrincipalID";
            internal const string DelegateID = "DelegateID";
            internal const string EntityID = "EntityID";
            internal const string EntityType = "EntityType";
            internal const string EventType = "EventType";

            internal const string TStamp = "TStamp";
        }

        /// <summary>
        /// These names must match the parameters added to each prototype, because the methods below
        /// look parameters up by name and a missing name makes the lookup fail.
        /// </summary>
        private sealed class Parameters
        {
            const string prefix = "@";

            internal const string PrincipalID = "@PrincipalID";
            internal const string DelegateID = "@DelegateID";
            internal const string EntityID = "@EntityID";
            internal const string EntityType = "@EntityType";
            internal const string EventType = "@EventType";
        }

        public static void AddEntry(
            long principalID,
            long delegateID,
            long entityID,
            DistributionEntityTypeEnum entityType,
            DistributionEventTypeEnum eventType)
        {
            // The pool is built on first use. Because this happens before argument checks, a call
            // with invalid IDs still creates the pool.
            if (poolEntryAdd == null)
            {
                lock (synRoot)
                {
                    SqlCommand command = CustomSqlCommand();

                    command.CommandText = Procedures.GetFullName(Procedures.PollingEntryAdd);
                    command.CommandType = CommandType.StoredProcedure;

                    // The long IDs map to BigInt and the two enums map to Int.
                    command.Parameters.Add(new SqlParameter(Parameters.PrincipalID, SqlDbType.BigInt));
                    command.Parameters.Add(new SqlParameter(Parameters.DelegateID, SqlDbType.BigInt));
                    command.Parameters.Add(new SqlParameter(Parameters.EntityID, SqlDbType.BigInt));
                    command.Parameters.Add(new SqlParameter(Parameters.EntityType, SqlDbType.Int));
                    command.Parameters.Add(new SqlParameter(Parameters.EventType, SqlDbType.Int));

                    poolEntryAdd = new CommandPool(Procedures.PollingEntryAdd, command);
                }
            }

            // An ID of zero or below is rejected before a command is borrowed, so nothing reaches
            // the database.
            ThrowIfArgumentNegativeOrZero(principalID, "principalID");
            ThrowIfArgumentNegativeOrZero(delegateID, "delegateID");
            ThrowIfArgumentNegativeOrZero(entityID, "entityID");

            // Disposing the borrowed command at the end of the using block hands it back to the
            // pool, even if execution throws.
            using (PooledCommand command = poolEntryAdd.GetCommand())
            {
                FillParameters(command, principalID, delegateID, entityID);
                // The enum values are assigned directly to Int parameters, which carries their
                // underlying integer values.
                command.Parameters[Parameters.EntityType].Value = entityType;
                command.Parameters[Parameters.EventType].Value = eventType;

                CommandUtils.ExecuteNonQuery(command);
            }
        }

        /// <summary>
        /// Takes the same three IDs that AddEntry stores and passes them to the removal procedure.
        /// </summary>
        public static void RemoveEntry(
            long principalID,
            long delegateID,
            long entityID)
        {
            if (poolEntryRemove == null)
            {
                lock (synRoot)
                {
                    SqlCommand command = CustomSqlCommand();

                    command.CommandText = Procedures.GetFullName(Procedures.PollingEntryRemove);
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.Add(new SqlParameter(Parameters.PrincipalID, SqlDbType.BigInt));
                    command.Parameters.Add(new SqlParameter(Parameters.DelegateID, SqlDbType.BigInt));
                    command.Parameters.Add(new SqlParameter(Parameters.EntityID, SqlDbType.BigInt));

                    poolEntryRemove = new CommandPool(Procedures.PollingEntryRemove, command);
                }
            }

            ThrowIfArgumentNegativeOrZero(principalID, "principalID");
            ThrowIfArgumentNegativeOrZero(delegateID, "delegateID");
            ThrowIfArgumentNegativeOrZero(entityID, "entityID");

            using (PooledCommand command = poolEntryRemove.GetCommand())
            {
                FillParameters(command, principalID, delegateID, entityID);
                CommandUtils.ExecuteNonQuery(command);
            }
        }

        /// <summary>
        /// Returns a new PollingDataSet on each call. The procedure's rows are loaded into its
        /// ABPollingQueue table.
        /// </summary>
        public static PollingDataSet GetUpdates(long principalID)
        {
            if (poolGetUpdates == null)
            {
                lock (synRoot)
                {
                    SqlCommand command = CustomSqlCommand();

                    command.CommandText = Procedures.GetFullName(Procedures.PollingGetUpdates);
                    command.CommandType = CommandType.StoredProcedure;

                    command.Parameters.Add(new SqlParameter(Parameters.PrincipalID, SqlDbType.BigInt));

                    poolGetUpdates = new CommandPool(Procedures.PollingGetUpdates, command);
                }
            }

            // A principalID of 0 or below throws before any query runs.
            ThrowIfArgumentNegativeOrZero(principalID, "principalID");

            PollingDataSet ds = new PollingDataSet();

            using (PooledCommand command = poolGetUpdates.GetCommand())
            {
                command.Parameters[Parameters.PrincipalID].Value = principalID;
                CommandUtils.ExecuteQuery(command, ds.ABPollingQueue);
            }

            return ds;
        }

        public static void GetEntries(
            EntityIDDataSet ds)
        {
            // This procedure takes no parameters, so the prototype adds none.
            if (poolGetEntries == null)
            {
                lock (synRoot)
                {
                    SqlCommand cmd = CustomSqlCommand();

                    cmd.CommandText = Procedures.GetFullName(Procedures.PollingGetEntries);
                    cmd.CommandType = CommandType.StoredProcedure;

                    poolGetEntries = new CommandPool(Procedures.PollingGetEntries, cmd);
                }
            }

            // The caller owns the data set and it is filled in place. A null data set throws
            // before the command is borrowed.
            ThrowIfArgumentIsNull(ds, "ds");
            // Clearing first means the data set holds only this query's rows, not rows left over
            // from an earlier call.
            ds.Clear();
            using (PooledCommand command = poolGetEntries.GetCommand())
            {
                CommandUtils.ExecuteQuery(command, ds.IDS);
            }
            // AcceptChanges marks the loaded rows as Unchanged, so they are not treated as pending
            // inserts later.
            ds.AcceptChanges();
        }

        /// <summary>
        /// Shared by AddEntry and RemoveEntry, whose prototypes both declare these three ID
        /// parameters.
        /// </summary>
        private static void FillParameters(PooledCommand command,
            long principalID,
            long delegateID,
            long entityID)
        {
            ThrowIfArgumentIsNull(command, "command");
            command.Parameters[Parameters.PrincipalID].Value = principalID;
            command.Parameters[Parameters.DelegateID].Value = delegateID;
            command.Parameters[Parameters.EntityID].Value = entityID;
        }

        #region helpers

        /// <summary>
        /// Only strictly positive values pass: 1 is accepted, while 0 or -5 raises an
        /// ArgumentException that names the argument.
        /// </summary>
        private static void ThrowIfArgumentNegativeOrZero(long value, string name)
        {
            if (value <= 0)
                throw new ArgumentException("Argument can't be negative or zero.", name);
        }

        private static void ThrowIfArgumentIsNull(object value, string name)
        {
            if (value == null)
                throw new ArgumentException("Argument can't be null.", name);
        }
        #endregion
    }
}
