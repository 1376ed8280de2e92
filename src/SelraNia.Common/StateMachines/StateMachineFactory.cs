using System;
using System.Collections.Concurrent;
using System.Data;

using SelraNia.Common.Types;

namespace SelraNia.Common.StateMachines
{
    /// <summary>
    /// Gives the state machine of a template (0 for the full life cycle and for items without a template, as
    /// StateMachineHelper passes it): every machine is read, once, from the table that the loader returns
    /// (TemplateLogic.GetStateMachine, the GetStateMachine procedure: one row per
    /// transition with the columns Action, Right, FromItemStatus, FromUserStatus, ToItemStatus, ToUserStatus,
    /// status and action names or numbers, empty for any / unchanged).
    /// </summary>
    public static class StateMachineFactory
    {
        private static readonly ConcurrentDictionary<long, StateMachine> _machines = new ConcurrentDictionary<long, StateMachine>();

        public static Func<long, DataTable> MachineLoader { get; set; } = id => new SelraNia.Server.Logic.TemplateLogic().GetStateMachine(id);

        public static StateMachine LoadMachine(long stateMachineID)
        {
            return _machines.GetOrAdd(stateMachineID, LoadFromTable);
        }

        public static void Clear()
        {
            _machines.Clear();
        }

        private static StateMachine LoadFromTable(long stateMachineID)
        {
            DataTable table = MachineLoader(stateMachineID);
            var machine = new StateMachine(stateMachineID);
            foreach (DataRow row in table.Rows)
            {
                ActionName? action = Parse<ActionName>(row, "Action");
                if (!action.HasValue)
                {
                    continue;
                }

                machine.Add(action.Value, Parse<DocRightsEnum>(row, "Right"), Parse<StatusEnum>(row, "FromItemStatus"),
                    Parse<StatusEnum>(row, "FromUserStatus"), Parse<StatusEnum>(row, "ToItemStatus"), Parse<StatusEnum>(row, "ToUserStatus"));
            }

            return machine;
        }

        private static T? Parse<T>(DataRow row, string column) where T : struct
        {
            if (!row.Table.Columns.Contains(column) || row.IsNull(column))
            {
                return null;
            }

            string text = Convert.ToString(row[column]).Trim();
            if (text.Length == 0)
            {
                return null;
            }

            T value;
            if (Enum.TryParse(text, true, out value))
            {
                return value;
            }

            return null;
        }
    }
}
