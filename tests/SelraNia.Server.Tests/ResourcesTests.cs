using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SelraNia.Server.Common.Resources;
using SelraNia.Shared.Resources.Messages;
using Xunit;

namespace SelraNia.Server.Tests
{
	// Every handler's messages and errors (Strings, Errors) are read from the embedded .resx resources.
	public class ResourcesTests
	{
		private static List<string> Missing(System.Type resources)
		{
			return resources.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
				.Where(p => p.PropertyType == typeof(string) && p.GetIndexParameters().Length == 0)
				.Where(p => string.IsNullOrEmpty((string)p.GetValue(null)))
				.Select(p => p.Name)
				.ToList();
		}

		[Fact]
		public void EveryNameTheCodeReads_HasItsText()
		{
			Assert.Empty(Missing(typeof(Strings)));
			Assert.Empty(Missing(typeof(Errors)));
		}
	}
}
