using System.Collections.Generic;
using SelraNia.Common.ExitPoints;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.ExitPoints;
using Xunit;

namespace SelraNia.Server.Tests
{
	// The Custom key (CustomHandler), item saves and calculated fields run the modules ExitPointsManager loads from the ExitPoints setting.
	public class ExitPointsTests
	{
		public class RulesModule : ICustomEvent, IItemEvents
		{
			public static int Created;

			public RulesModule()
			{
				Created++;
			}

			public IExitPointResult<List<Item>> CustomEvent(ExitPointContext context, long viewID, List<Item> items)
			{
				return ExitPointResult<List<Item>>.Continue();
			}

			public IExitPointResult<ExitPointItem> BeforeItemEvent(ExitPointContext context, ItemEvent itemEvent, ref ExitPointItem item)
			{
				return ExitPointResult<ExitPointItem>.Continue();
			}

			public IExitPointResult<ExitPointItem> AfterItemEvent(ExitPointContext context, ItemEvent itemEvent, ref ExitPointItem item)
			{
				return ExitPointResult<ExitPointItem>.Continue();
			}
		}

		private class ConfiguredManager : ExitPointsManager
		{
			private readonly string setting;

			public ConfiguredManager(string setting)
			{
				this.setting = setting;
			}

			protected override string ReadSetting()
			{
				return setting;
			}
		}

		[Fact]
		public void NoSetting_GivesNoModules()
		{
			Assert.Empty(ExitPointsManager.Instance.LoadModules<ICustomEvent>());
		}

		[Fact]
		public void ConfiguredModule_IsLoadedOnceAndServesEachOfItsInterfaces()
		{
			ExitPointsManager manager = new ConfiguredManager(
				"Rules|" + typeof(RulesModule).AssemblyQualifiedName + ";\r\nCompany.Missing.Module, Company.Missing");

			IExitPointModule<ICustomEvent> custom = Assert.Single(manager.LoadModules<ICustomEvent>());
			IExitPointModule<IItemEvents> itemEvents = Assert.Single(manager.LoadModules<IItemEvents>());
			Assert.Single(manager.LoadModules<ICustomEvent>());

			Assert.Equal("Rules", custom.Name);
			Assert.Same(custom.Instance, itemEvents.Instance);
			Assert.Equal(1, RulesModule.Created);
			Assert.IsType<RulesModule>(custom.Instance);
			Assert.Empty(manager.LoadModules<ICalculatedFieldsEvents>());
		}
	}
}
