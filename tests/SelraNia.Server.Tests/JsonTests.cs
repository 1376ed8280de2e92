using System;
using Newtonsoft.Json;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.Templates;
using SelraNia.Shared.Web.Common.Helpers;
using Xunit;

namespace SelraNia.Server.Tests
{
	// DataHandler's handlers read the client's entities with JSONHelper.ToObject and answer with JSONHelper.ToJSON.
	public class JsonTests
	{
		[Fact]
		public void Entity_RoundTripsWithEnumNamesDatesAndDerivedTypes()
		{
			DateTime created = new DateTime(2026, 3, 14, 9, 26, 53);
			AddToParentData data = new AddToParentData(
				new Item { DocID = 5, Subject = "Budget", CreatedOn = created },
				new ParentItem { DocID = 6, ParentType = ParentType.Serial },
				true);

			string json = JSONHelper.ToJSON(data);
			Assert.Contains("\"ParentType\":\"Serial\"", json);
			Assert.Contains("\"CreatedOn\":\"2026-03-14T09:26:53\"", json);

			AddToParentData back = JSONHelper.ToObject<AddToParentData>(json);
			Item parent = Assert.IsType<Item>(back.ParentItem);
			Assert.Equal("Budget", parent.Subject);
			Assert.Equal(created, parent.CreatedOn);
			ParentItem sub = Assert.IsType<ParentItem>(back.SubItem);
			Assert.Equal(6, sub.DocID);
			Assert.Equal(ParentType.Serial, sub.ParentType);
			Assert.True(back.Distribute);
		}

		// The client's item (CalculateFieldValue, SaveItem) must not make the server create an arbitrary type through "$type",
		// e.g. in a field value's Properties (Dictionary<string, object>).
		private static string ItemWithProperty(string typeName, string value)
		{
			return "{\"DocID\":1,\"FieldsValues\":[{\"FieldID\":3,\"Properties\":{\"p\":{\"$type\":\"" + typeName + "\"," + value + "}}}]}";
		}

		[Fact]
		public void TypeNameOfAForeignType_IsRefused()
		{
			string json = ItemWithProperty("System.Diagnostics.Process, System", "\"StartInfo\":{\"FileName\":\"sh\"}");
			Assert.Throws<JsonSerializationException>(() => JSONHelper.ToObject<Item>(json));
		}

		// The same, with the foreign type hidden as the element type of an allowed generic collection.
		[Fact]
		public void ForeignTypeInsideAGenericCollection_IsRefused()
		{
			string json = ItemWithProperty("System.Collections.Generic.List`1[[System.Diagnostics.Process, System]], mscorlib", "\"$values\":[{}]");
			Assert.Throws<JsonSerializationException>(() => JSONHelper.ToObject<Item>(json));
		}
	}
}
