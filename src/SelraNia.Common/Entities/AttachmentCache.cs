/*
 * Gives access to Attachment entities through one shared EntityCacheWrapper built for
 * AttachmentDataSet. Its factory wraps each data set that is read in a new Attachment. The three
 * getters pass a single ID, an ID array or an EntityIDDataSet on to Wrapper.Get, together with the
 * refresh flag.
 */
using System.Collections.Generic;
using SelraNia.Common.DataSets;

namespace SelraNia.Common.Entities
{
	/// <summary>The Attachment entities, read through the entity reader and cached.</summary>
	public static class AttachmentCache
	{
		public static readonly EntityCacheWrapper<AttachmentDataSet, Attachment> Wrapper = new EntityCacheWrapper<AttachmentDataSet, Attachment>(typeof(AttachmentCache), d => new Attachment(d));

		public static Attachment GetAttachment(long id, bool refresh = false)
		{
			return Wrapper.Get(id, refresh);
		}

		public static List<Attachment> GetAttachments(long[] ids, bool refresh = false)
		{
			return Wrapper.Get(ids, refresh);
		}

		public static List<Attachment> GetAttachments(EntityIDDataSet ids, bool refresh = false)
		{
			return Wrapper.Get(ids, refresh);
		}
	}
}
