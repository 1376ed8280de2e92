using System.Data;
using SelraNia.Common.StateMachines;
using SelraNia.Common.Types;
using SelraNia.Server.Utilities;
using Xunit;

namespace SelraNia.Server.Tests
{
	// Publishing and closing items (Task.cs via StateMachineHelper) take the item's and the user's next status from the template's state machine.
	public class StateMachineTests
	{
		[Fact]
		public void StandardMachine_OwnerPublishingADraftOpensItForHim()
		{
			EntityState state = StateMachineHelper.GetNextState(0, StatusEnum.Draft, StatusEnum.Draft, ActionName.Publish, DocRightsEnum.Owner);

			Assert.Equal(StatusEnum.Open, state.ItemStatus);
			Assert.Equal(StatusEnum.Open, state.UserStatus);
		}

		// The most specific transition wins; an action the machine lacks leaves the state as it is.
		[Fact]
		public void StandardMachine_OtherRightsTakeTheGeneralTransition()
		{
			StateMachine machine = StateMachineFactory.LoadMachine(0);

			EntityState recipient = (EntityState)new EntityState(machine, StatusEnum.Draft, StatusEnum.Draft)
				.GetNextState(new EntityAction(ActionName.Publish, DocRightsEnum.Recipient));
			Assert.Equal("Open/New", recipient.ToString());

			EntityState completed = (EntityState)new EntityState(machine, StatusEnum.Open, StatusEnum.Open)
				.GetNextState(new EntityAction(ActionName.Complete, DocRightsEnum.Recipient));
			Assert.Equal("Open/Completed", completed.ToString());
		}

		// A template's own machine comes from the GetStateMachine table, names or empty cells for "any" / "unchanged".
		[Fact]
		public void MachineFromTable_UsesItsRows()
		{
			DataTable table = new DataTable();
			foreach (string column in new[] { "Action", "Right", "FromItemStatus", "FromUserStatus", "ToItemStatus", "ToUserStatus" })
			{
				table.Columns.Add(column, typeof(string));
			}
			table.Rows.Add("Publish", "", "Draft", "", "Awaiting", "");
			StateMachineFactory.MachineLoader = id => id == 7301 ? table : null;

			StateMachine machine = StateMachineFactory.LoadMachine(7301);
			EntityState state = (EntityState)new EntityState(machine, StatusEnum.Draft, StatusEnum.New)
				.GetNextState(new EntityAction(ActionName.Publish, DocRightsEnum.Owner));
			EntityState unchanged = (EntityState)new EntityState(machine, StatusEnum.Open, StatusEnum.New)
				.GetNextState(new EntityAction(ActionName.Publish, DocRightsEnum.Owner));

			Assert.Equal("Awaiting/New", state.ToString());
			Assert.Equal("Open/New", unchanged.ToString());
		}
	}
}
