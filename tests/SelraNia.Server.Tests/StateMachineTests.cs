using SelraNia.Common.StateMachines;
using SelraNia.Common.Types;
using SelraNia.Server.Utilities;
using Xunit;

namespace SelraNia.Server.Tests
{
	// Publishing and closing items (Task.cs via StateMachineHelper) take the item's and the user's next status from the template's
	// state machine: the transition of the user's right wins over the general one. (A template's own machine comes from the
	// GetStateMachine procedure through TemplateCommands' own SqlCommand, so it can't be read here.)
	public class StateMachineTests
	{
		[Fact]
		public void StandardMachine_OwnerPublishingADraftOpensItForHim_ARecipientGetsItNew()
		{
			EntityState owner = StateMachineHelper.GetNextState(0, StatusEnum.Draft, StatusEnum.Draft, ActionName.Publish, DocRightsEnum.Owner);
			EntityState recipient = StateMachineHelper.GetNextState(0, StatusEnum.Draft, StatusEnum.Draft, ActionName.Publish, DocRightsEnum.Recipient);

			Assert.Equal(StatusEnum.Open, owner.ItemStatus);
			Assert.Equal(StatusEnum.Open, owner.UserStatus);
			Assert.Equal(StatusEnum.Open, recipient.ItemStatus);
			Assert.Equal(StatusEnum.New, recipient.UserStatus);
		}
	}
}
