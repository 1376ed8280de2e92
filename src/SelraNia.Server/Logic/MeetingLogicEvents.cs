/*
 * Defines the argument objects passed to meeting event handlers for the create, update, duplicate,
 * delete and participant-update operations. Each Before class derives from CancellableEventArgs,
 * so a handler can cancel the operation, and it carries the requested input. Each After class
 * derives from EventArgs and carries the resulting Meeting, Doc or list of Docs. All values are
 * set once in the constructor and read through getters only.
 */
using System;
using System.Collections.Generic;

using SelraNia.Common.Entities;
using SelraNia.Common.Types;

namespace SelraNia.Server.Logic
{
	public class BeforeCreateMeetingEventArgs : CancellableEventArgs
	{
		private MeetingDetails meetingDetails;

		public BeforeCreateMeetingEventArgs( MeetingDetails meetingDetails )
		{
			this.meetingDetails = meetingDetails;
		}

		public MeetingDetails Details
		{
			get
			{
				return meetingDetails;
			}
		}
	}

	public class AfterCreateMeetingEventArgs : EventArgs
	{
		Meeting meeting;

		public AfterCreateMeetingEventArgs( Meeting meeting )
		{
			this.meeting = meeting;
		}

		public SelraNia.Common.Entities.Meeting MeetingEntity
		{
			get
			{
				return meeting;
			}
		}
	}

	/// <summary>
	/// Carries both the target meeting ID and the requested details, so a handler can compare them
	/// against the stored meeting.
	/// </summary>
	public class BeforeUpdateMeetingEventArgs : CancellableEventArgs
	{
		private MeetingDetails meetingDetails;
		private long meetingID;

		public BeforeUpdateMeetingEventArgs( long meetingID, MeetingDetails meetingDetails )
		{
			this.meetingDetails = meetingDetails;
			this.meetingID = meetingID;
		}

		public MeetingDetails Details
		{
			get
			{
				return meetingDetails;
			}
		}

		public long MeetingID
		{
			get
			{
				return meetingID;
			}
		}
	}

	public class AfterUpdateMeetingEventArgs : EventArgs
	{
		Meeting meeting;

		public AfterUpdateMeetingEventArgs( Meeting meeting )
		{
			this.meeting = meeting;
		}

		public SelraNia.Common.Entities.Meeting MeetingEntity
		{
			get
			{
				return meeting;
			}
		}
	}

	public class BeforeDuplicateMeetingEventArgs : CancellableEventArgs
	{
		private long meetingID;

		private bool copyAttachment;
		private bool copyOpenTasks;
		private bool copyDraftTasks;
		private bool copyPublishDecision;
		private bool copyDraftDecision;
		

		/// <summary>
		/// Stores the source meeting ID and the five copy flags exactly as passed. These args hold
		/// no meeting data of their own.
		/// </summary>
		public BeforeDuplicateMeetingEventArgs( long meetingID, bool copyAttachment, bool copyOpenTasks, bool copyDraftTasks, bool copyPublishDecision, bool copyDraftDecision )
		{
			this.meetingID = meetingID;
			this.copyAttachment = copyAttachment;
			this.copyOpenTasks = copyOpenTasks;
			this.copyDraftTasks = copyDraftTasks;
			this.copyPublishDecision = copyPublishDecision;
			this.copyDraftDecision = copyDraftDecision;

		}

		public bool CopyAttachment
		{
			get
			{
				return copyAttachment;
			}
		}

		public long MeetingID
		{
			get
			{
				return meetingID;
			}
		}

		public bool CopyOpenTasks
		{
			get
			{
				return copyOpenTasks;
			}
		}

		public bool CopyDraftTasks
		{
			get
			{
				return copyDraftTasks;
			}
		}
		public bool CopyPublishDecision
		{
			get
			{
				return copyPublishDecision;
			}
		}
		public bool CopyDraftDecision
		{
			get
			{
				return copyDraftDecision;
			}
		}
	}

	public class AfterDuplicateMeetingEventArgs : EventArgs
	{
		Meeting meeting;

		public AfterDuplicateMeetingEventArgs( Meeting meeting )
		{
			this.meeting = meeting;
		}

		public Meeting MeetingEntity
		{
			get
			{
				return meeting;
			}
		}
	}

	public class BeforeDeleteMeetingEventArgs : CancellableEventArgs
	{
		private long[] meetingIDs;

		public BeforeDeleteMeetingEventArgs( long[] meetingIDs )
		{
			this.meetingIDs = meetingIDs;
		}

		/// <summary>
		/// Returns the caller's array itself rather than a copy, so a handler that edits its
		/// elements changes the array the caller holds.
		/// </summary>
		public long[] MeetingIDs
		{
			get
			{
				return meetingIDs;
			}
		}
	}

	public class AfterDeleteMeetingEventArgs : EventArgs
	{
		List<Doc> docs;

		public AfterDeleteMeetingEventArgs( List<Doc> docs )
		{
			this.docs = docs;
		}


		/// <summary>
		/// Meetings returns the List&lt;Doc&gt; given to the constructor.
		/// </summary>
		public List<Doc> Meetings
		{
			get
			{
				return docs;
			}
		}
	}

	public class BeforeUpdateMeetingUsersEventArgs : CancellableEventArgs
	{
		private long docID;
		private long[] toUsers;
		private long[] absents;
		private long[] ccUsers;

		/// <summary>
		/// The participants argument is stored as toUsers and exposed as ToUsers. absents and
		/// ccUsers are kept as separate arrays, each stored by reference.
		/// </summary>
		public BeforeUpdateMeetingUsersEventArgs( long docID, long[] participants, long[] absents, long[] ccUsers )
		{
			this.docID = docID;
			toUsers = participants;
			this.absents = absents;
			this.ccUsers = ccUsers;
		}

		public long[] ToUsers
		{
			get
			{
				return toUsers;
			}
		}

		public long DocID
		{
			get
			{
				return docID;
			}
		}

		public long[] CCUsers
		{
			get
			{
				return ccUsers;
			}
		}

		public long[] Absents
		{
			get
			{
				return absents;
			}
		}
	}

	public class AfterUpdateMeetingUsersEventArgs : EventArgs
	{
		Doc doc;

		public AfterUpdateMeetingUsersEventArgs( Doc doc )
		{
			this.doc = doc;
		}

		/// <summary>
		/// Returns the Doc passed to the constructor.
		/// </summary>
		public Doc DocEntity
		{
			get
			{
				return doc;
			}
		}
	}
}
