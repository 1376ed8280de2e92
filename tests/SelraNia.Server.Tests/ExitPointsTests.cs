/*
 * Tests that ExitPointsManager parses module entries from its setting, builds each type once and
 * hands that one instance to every interface it implements, and that JavaScriptExitPoints lists
 * scripts only from known folders. Shared state (the thread's HttpContextParams slot and the
 * static JsExitPoints list) is saved first and put back in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using SelraNia.Server.JsExitPoints;
using SelraNia.Server.Utilities;
using SelraNia.Common.ExitPoints;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.ExitPoints;
using Xunit;
using StaticFields = SelraNia.Server.Common.StaticFields.StaticFields;

namespace SelraNia.Server.Tests
{
	// The Custom key (CustomHandler), item saves and calculated fields run the modules ExitPointsManager loads from the ExitPoints setting;
	// the dashboard's configuration (GetAllData's GetConfig) names the scripts of the application's JsExitPoints folders.
	public class ExitPointsTests
	{
		/// <summary>
		/// Implements two exit-point interfaces so that one loaded instance can be checked against
		/// both LoadModules calls; every method just continues.
		/// </summary>
		public class RulesModule : ICustomEvent, IItemEvents
		{
			/// <summary>
			/// Static, so it counts constructions across the whole run; the test expects exactly 1.
			/// </summary>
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
		public void ConfiguredModule_IsLoadedOnceAndServesEachOfItsInterfaces()
		{
			// Two entries are separated by a semicolon and a line break: 'Rules|' names the first
			// module, and the second's type cannot be found, yet only one module comes back rather
			// than an error.
			ExitPointsManager manager = new ConfiguredManager(
				"Rules|" + typeof(RulesModule).AssemblyQualifiedName + ";\r\nCompany.Missing.Module, Company.Missing");

			IExitPointModule<ICustomEvent> custom = Assert.Single(manager.LoadModules<ICustomEvent>());
			IExitPointModule<IItemEvents> itemEvents = Assert.Single(manager.LoadModules<IItemEvents>());
			// Loading ICustomEvent again still yields one module while Created stays 1, so the
			// instance is reused rather than built again.
			Assert.Single(manager.LoadModules<ICustomEvent>());

			Assert.Equal("Rules", custom.Name);
			Assert.Same(custom.Instance, itemEvents.Instance);
			Assert.Equal(1, RulesModule.Created);
			Assert.IsType<RulesModule>(custom.Instance);
			Assert.Empty(manager.LoadModules<ICalculatedFieldsEvents>());
		}

		// Each known exit point's folder gives its scripts, by name and path under the application; those named AB... are left out.
		[Fact]
		public void JavaScriptExitPoints_NameTheScriptsOfEachKnownFolder()
		{
			string app = Path.Combine(Path.GetTempPath(), "selrania-js-" + Guid.NewGuid().ToString("N")) + "/";
			Directory.CreateDirectory(app + "JsExitPoints/ItemToolbar");
			Directory.CreateDirectory(app + "JsExitPoints/Other");
			File.WriteAllText(app + "JsExitPoints/ItemToolbar/approve.js", "");
			File.WriteAllText(app + "JsExitPoints/ItemToolbar/ABcore.js", "");
			File.WriteAllText(app + "JsExitPoints/Other/skip.js", "");
			LocalDataStoreSlot contextParams = Thread.GetNamedDataSlot("HttpContextParams");
			object paramsBefore = Thread.GetData(contextParams);
			var before = StaticFields.DashboardStaticFields.JsExitPoints;
			// As the asserts show, the URLs in ScriptsPaths are built from AppPath, and the files
			// are found under PhysicalAppPath.
			HttpContextUtils.SetHttpContextDataToCurrentThread(new Dictionary<string, object> { { "AppPath", "/web" }, { "PhysicalAppPath", app } });
			try
			{
				// Other/skip.js is not listed because Other is not a known exit point, and
				// ABcore.js is dropped by its prefix, leaving one folder with one script.
				JsExitPointsType toolbar = Assert.Single(new JavaScriptExitPoints().GetAll());

				Assert.Equal("ItemToolbar", toolbar.Name);
				Assert.Equal("approve", Assert.Single(toolbar.ScriptsNames));
				Assert.Equal("/web/JsExitPoints/ItemToolbar/approve.js", Assert.Single(toolbar.ScriptsPaths));
			}
			finally
			{
				Thread.SetData(contextParams, paramsBefore);
				StaticFields.DashboardStaticFields.JsExitPoints = before;
				Directory.Delete(app, true);
			}
		}
	}
}
