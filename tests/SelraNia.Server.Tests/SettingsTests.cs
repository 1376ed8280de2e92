using System;
using SelraNia.Common.Types;
using Xunit;

namespace SelraNia.Server.Tests
{
	// Items, users and licences keep their properties as SettingsCollection XML; server settings are one loaded on first use.
	public class SettingsTests
	{
		[Fact]
		public void Xml_RoundTripsSectionsAndTypedValues()
		{
			SettingsCollection settings = new SettingsCollection();
			settings["Mail"].Set("From", "R&D <rd@example.com> \"team\" צוות");
			settings["Mail"].Set("Port", 587);
			settings["Mail"].Set("Ssl", true);
			settings["Period"].Set("Start", new DateTime(2026, 1, 31, 13, 45, 0));
			settings["Period"].Set("Rate", 2.5);

			SettingsCollection back = new SettingsCollection(settings.ToXml());

			Assert.Equal(2, back.Count);
			Assert.Equal("R&D <rd@example.com> \"team\" צוות", back["mail"].AsString("from"));
			Assert.Equal(587, back["Mail"].AsInt("Port"));
			Assert.True(back["Mail"].AsBool("Ssl"));
			Assert.Equal(new DateTime(2026, 1, 31, 13, 45, 0), back["Period"].AsDate("Start", DateTime.MinValue));
			Assert.Equal(2.5, back["Period"].AsDouble("Rate", 0));
			Assert.Equal(7, back["Period"].AsInt("Missing", 7));
		}

		// ABPrincipal, DocLogic and FieldLogic turn this message into their "invalid XML" error.
		[Fact]
		public void BadXml_GivesTheFailedToParseXmlError()
		{
			Exception error = Assert.ThrowsAny<Exception>(() => new SettingsCollection("<xd:Settings><Section name='a'>"));
			Assert.Contains("Failed to parse XML", error.Message);
		}

		// GlobalSettings.ServerSettings: read on first use, and again after Clear.
		[Fact]
		public void LoadedCollection_ReadsItsSourceOnFirstUseAndAfterClear()
		{
			int loads = 0;
			SettingsCollection settings = new SettingsCollection(s =>
			{
				loads++;
				s["SelraNia.Server"].Set("WebUrl", "http://server/" + loads);
			});

			Assert.Equal(0, loads);
			Assert.Equal("http://server/1", settings["SelraNia.Server"]["WebUrl"]);
			Assert.Equal("http://server/1", settings["SelraNia.Server"]["WebUrl"]);
			settings.Clear();
			Assert.Equal("http://server/2", settings["SelraNia.Server"]["WebUrl"]);
			Assert.Equal(2, loads);
		}
	}
}
