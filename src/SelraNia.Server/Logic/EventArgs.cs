/*
 * Event argument types for task completion and task creation. Each operation has a Before type and
 * an After type. The Before type derives from CancellableEventArgs so a listener can veto the
 * operation, and it carries the request input. The After type is a plain EventArgs that carries
 * the result.
 */
using System;
using System.Collections.Generic;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;

namespace SelraNia.Server.Logic
{
	#region CompleteTask

	public class BeforeCompleteTaskEventArgs : CancellableEventArgs
	{
		/// <summary>
		/// The field holds the caller's array reference, and the getter returns that same array. A
		/// listener that edits its elements therefore changes the caller's data.
		/// </summary>
		private long[] taskIDs;
		private TaskComplete[] taskComplete;

		public BeforeCompleteTaskEventArgs(long[] taskIDs, TaskComplete[] taskComplete)
		{
			this.taskIDs = taskIDs;
			this.taskComplete = taskComplete;
		}

		public long[] TaskIDs
		{
			get { return this.taskIDs; }
		}

		public TaskComplete[] TaskComplete
		{
			get { return this.taskComplete; }
		}
	}

	public class AfterCompleteTaskEventArgs : EventArgs
	{
		private List<Doc> docs;

		public AfterCompleteTaskEventArgs(List<Doc> docs)
		{
			this.docs = docs;
		}

		/// <summary>
		/// Exposes the completed documents list under the name Tasks.
		/// </summary>
		public List<Doc> Tasks
		{
			get { return this.docs; }
		}
	}

	#endregion

	#region CreateTask

	public class BeforeCreateTaskEventArgs : CancellableEventArgs
	{
		private TaskDetails taskDetails;

		public BeforeCreateTaskEventArgs(TaskDetails taskDetails)
		{
			this.taskDetails = taskDetails;
		}

		public TaskDetails Details
		{
			get { return taskDetails; }
		}
	}

	public class AfterCreateTaskEventArgs : EventArgs
	{
		private Task task;

		public AfterCreateTaskEventArgs(Task task)
		{
			this.task = task;
		}

		public Task TaskEntity
		{
			get { return task; }
		}
	}

	#endregion
}
