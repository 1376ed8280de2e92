/*
 * Plain result of a publish-permission check: the Permission result, the publisher's name, the
 * TemplateID and TypeName, and whether no type was set.
 */
using System;
using System.Collections.Generic;

namespace SelraNia.Shared.Web.Common.Entities.TopSql
{
	public class PublushPermissionsReturnData
	{
		public PublushPermissionsReturnData()
		{
		}

		public PublushPermissionsReturnData(SelraNia.Common.Meeting.MeetingsPublish.PublushPermissionsResult permission, string publisherName, bool hasNoType, long templateID, string typeName)
		{
			Permission = permission;
			// The publisherName argument is stored in PrublisherName, which is the property's
			// spelling as it stands.
			PrublisherName = publisherName;
			HasNoType = hasNoType;
			TemplateID = templateID;
			TypeName = typeName;
		}

		public long TemplateID { get; set; }

		public bool HasNoType { get; set; }
		public SelraNia.Common.Meeting.MeetingsPublish.PublushPermissionsResult Permission { get; set; }
		public string PrublisherName { get; set; }
		public string TypeName { get; set; }
	}
}
