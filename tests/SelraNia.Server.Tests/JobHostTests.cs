using SelraNia.Common.Config;
using SelraNia.Server.Data;
using SelraNia.Server.Jobs;
using Xunit;

namespace SelraNia.Server.Tests
{
	// The jobs host's start (JobsHost.Start's "ServerJob.InitServer", and each job before it runs; the collection's fixture
	// is that start) marks the process as the server; its plug-in load is PluginLoaderTests'.
	[Collection("Application")]
	public class JobHostTests
	{
		[Fact]
		public void InitServer_PreparesTheServer()
		{
			// The Application fixture may already have run this. Calling it again must leave both
			// flags set.
			new RecurrentItemJob().InitServer();

			Assert.True(GlobalSettings.IsServer);
			Assert.True(ServerSetup.IsReady);
		}
	}
}
