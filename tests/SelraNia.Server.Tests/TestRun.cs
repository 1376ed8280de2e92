using System.Collections.Generic;
using System.Linq;
using SelraNia.Server.Jobs;
using Xunit;
using Xunit.Abstractions;

// The tests run one at a time: Mono 6.8 now and then crashes when several threads load the server assembly's classes
// at once, and the log file and the application settings are one for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("SelraNia.Server.Tests.ApplicationFirst", "SelraNia.Server.Tests")]

namespace SelraNia.Server.Tests
{
	// Mono's System.Web puts its web configuration in place when a request is first handled (a response, a MIME lookup), after
	// which this process's appSettings read nothing. The server reads its plug-in setting at its start, before any
	// request: so these tests start as the jobs host does (ServerJob.InitServer, which loads the plug-ins).
	[CollectionDefinition("Application")]
	public class ApplicationCollection : ICollectionFixture<ApplicationCollection.Started>
	{
		/// <summary>
		/// xUnit makes this once for the whole "Application" collection, before the collection's
		/// first test.
		/// </summary>
		public class Started
		{
			public Started()
			{
				// RecurrentItemJob serves only as a ServerJob to start from, and InitServer loads
				// the plug-ins before any request is handled.
				new RecurrentItemJob().InitServer();
			}
		}
	}

	// The "Application" collection runs first, before any other test has handled a request.
	public class ApplicationFirst : ITestCollectionOrderer
	{
		public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
		{
			// ThenBy on UniqueID keeps the other collections in a fixed order from one run to the
			// next.
			return testCollections.OrderBy(c => c.DisplayName == "Application" ? 0 : 1).ThenBy(c => c.UniqueID);
		}
	}
}
