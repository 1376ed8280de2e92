using SelraNia.Server.Logic;
using Xunit;

namespace SelraNia.Server.Tests
{
	// Named in this project's App.config (ABServerPlugIns) as "assembly.Class".
	public class PluginProbe : IABServerPlugIn
	{
		/// <summary>
		/// This is static, so it counts loads across every loader in the process.
		/// </summary>
		public static int Loads;

		public void OnLoad()
		{
			Loads++;
		}

		public void OnUnload()
		{
		}
	}

	// Server plug-ins (web.config ABServerPlugIns) are loaded once when the web modal or a job host starts (PublishItem.LoadPlugins, ServerJob.InitServer).
	[Collection("Application")]
	public class PluginLoaderTests
	{
		[Fact]
		public void ConfiguredPlugin_IsLoadedOnce_AndABadEntryIsSkipped()
		{
			ServerPluginLoader loader = new ServerPluginLoader();
			loader.LoadPlugins();
			loader.LoadPlugins();
			// A fresh loader must not load it again. The count stays 1 for the whole process,
			// whatever the fixture's start already did.
			new ServerPluginLoader().LoadPlugins();
			Assert.Equal(1, PluginProbe.Loads);
		}
	}
}
