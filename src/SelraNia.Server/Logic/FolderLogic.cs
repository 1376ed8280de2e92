using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SelraNia.Common.Config;
using SelraNia.Common.DataSets;
using SelraNia.Common.Entities;
using SelraNia.Server.Archive;
using Log = SelraNia.Common.Logging.Log;
using LogicException = SelraNia.Common.Logging.LogicException;
using SqlException = System.Data.SqlClient.SqlException;
using Messages = SelraNia.Shared.Resources.Messages;
using ServerErrorCodes = SelraNia.Common.Logging.ServerErrorCodes;
using SelraNia.Common.Types;
using SelraNia.Server.Data;
using System.Linq.Expressions;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using NPoco;
using TopSql = SelraNia.Shared.Web.Common.Entities.TopSql;

namespace SelraNia.Server.Logic
{
	/// <summary>
	/// Provides realization of FolderLogic interface
	/// </summary>
	public class FolderLogic : StandAloneLogic, SelraNia.Common.API.IFolderLogic
	{
		/// <summary>
		/// Secret for disable \ enable non shared folders
		/// set to true only if needed
		/// </summary>
		public const bool EnableNonSharedFolders = false;

		#region logic events

		/// <summary>
		/// Occurs when folder is about to be created.
		/// Used primarily for determing whether or not to cancel this operation
		/// </summary>
		public event BeforeCreateFolderEventHandler OnBeforeCreateFolder;

		/// <summary>
		/// Occurs when folder is already created.
		/// Used primarily for additional logic in the system
		/// </summary>
		public event AfterCreateFolderEventHandler OnAfterCreateFolder;

		/// <summary>
		/// Occurs when folder is about to be deleted.
		/// Used primarily for determing whether or not to cancel this operation
		/// </summary>
		public event BeforeDeleteFolderEventHandler OnBeforeDeleteFolder;

		/// <summary>
		/// Occurs when folder is already deleted.
		/// Used primarily for additional logic in the system
		/// </summary>
		public event AfterDeleteFolderEventHandler OnAfterDeleteFolder;

		/// <summary>
		/// Occurs when folder is about to be changed name.
		/// Used primarily for determing whether or not to cancel this operation
		/// </summary>
		public event BeforeChangeFolderNameEventHandler OnBeforeChangeFolderName;

		/// <summary>
		/// Occurs when folder is already changed name.
		/// Used primarily for additional logic in the system
		/// </summary>
		public event AfterChangeFolderNameEventHandler OnAfterChangeFolderName;

		/// <summary>
		/// Occurs when folder is about to be moved.
		/// Used primarily for determing whether or not to cancel this operation
		/// </summary>
		public event BeforeMoveFolderEventHandler OnBeforeMoveFolder;

		/// <summary>
		/// Occurs when folder is already moved.
		/// Used primarily for additional logic in the system
		/// </summary>
		public event AfterMoveFolderEventHandler OnAfterMoveFolder;

		#endregion

		#region set methods

		/// <summary>
		/// Changes existing folder name
		/// </summary>
		/// <param name="folderID">folder for renaming</param>
		/// <param name="newName">new folder name</param>
		/// <exception cref="LogicException">
		/// <span class="excTable">
		/// <span class="exceptionName">ErrorCancelByLogic</span>
		/// <span class="exceptionDesc">{0}</span>
		///	</span>
		/// <span class="excTable">
		/// <span class="exceptionName">ErrorFolderMustHaveName</span>
		/// <span class="exceptionDesc">folder must have name</span>
		///	</span>
		/// <span class="excTable">
		/// <span class="exceptionName">ErrorIdNotFolder</span>
		/// <span class="exceptionDesc">{0} is not existing folder ID</span>
		///	</span>
		///	<span class="excTable">
		/// <span class="exceptionName">ErrorFolderSystemFolder</span>
		/// <span class="exceptionDesc">system folder cannot delete or rename</span>
		///	</span>
		///	<span class="excTable">
		/// <span class="exceptionName">ErrorFolderDuplicateName</span>
		/// <span class="exceptionDesc">there are already another folder with same name</span>
		///	</span>
		///	<span class="excTable">
		/// <span class="exceptionName">ErrorFolderNotOwnerForChange</span>
		/// <span class="exceptionDesc">user not owner of this folder</span>
		///	</span>
		/// </exception>
		public Folder RenameFolder(long folderID, string newName)
		{
			CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
			using (SelraNia.Common.Logging.Log.GetLog().AddWrapperText(session.ToString()))
			{
				Folder folderToChange = null;
				try
				{
					// Before handlers run ahead of all validation. They can therefore see a null
					// or blank newName or an unknown folderID, and a cancel takes precedence over
					// every other error.
					if (OnBeforeChangeFolderName != null)
					{
						BeforeChangeFolderNameEventArgs eventArgs =
							new BeforeChangeFolderNameEventArgs(folderID, newName);
						OnBeforeChangeFolderName(this, eventArgs);
						if (eventArgs.Cancel)
							throw new LogicException(string.Format(Messages.Errors.ErrorCancelByLogic, eventArgs.Message),
								ServerErrorCodes.ErrorLogicReturnedFalse);
					}

					if (newName == null || newName.Trim().Equals(""))
					{
						throw new LogicException(Messages.Errors.ErrorFolderMustHaveName,
							ServerErrorCodes.ErrorCannotUseRecordName);
					}

					folderToChange = GetValidFolder(folderID);

					if (Folder.IsSystemFolder(folderID))
					{
						throw new LogicException(Messages.Errors.ErrorFolderCannotRenameSystemFolder,
							ServerErrorCodes.ErrorAccessNotAllowed);
					}

					// The trimmed input is compared with the current name, so a new name that
					// differs only by surrounding spaces is rejected as unchanged.
					if (newName.Trim().Equals(folderToChange.Name))
					{
						throw new LogicException(Messages.Errors.ErrorFolderNewNameNotDifferent,
							ServerErrorCodes.ErrorRenameFolder);
					}

					if (session.AccountID != folderToChange.PrincipalID)
					{
						throw new LogicException(Messages.Errors.ErrorFolderNotOwnerForChange,
							ServerErrorCodes.ErrorAccessNotAllowed);
					}

					FolderCommands.ChangeFolderName(folderID, newName);

					// Read back after the write, so the After event, the update notification and
					// the return value carry the folder as it is after the rename.
					folderToChange = FolderCache.GetFolder(folderID, true);

					if (OnAfterChangeFolderName != null)
					{
						OnAfterChangeFolderName(this, new AfterChangeFolderNameEventArgs(folderToChange));
					}

					RaiseEntityUpdated(folderToChange);
				}
				catch (LogicException)
				{
					// Rethrown untouched so that rule failures skip the error logging in the
					// general handler below.
					throw;
				}
				catch (SqlException sqlEx)
				{
					// Error 2627 that mentions IX_ABFoldersUniqueName is turned into the
					// duplicate-name LogicException; any other SQL error is rethrown unchanged.
					if (sqlEx.Number == 2627 && sqlEx.Message.IndexOf("IX_ABFoldersUniqueName") > 0)
					{
						throw new LogicException(string.Format(Messages.Errors.ErrorFolderDuplicateName, newName),
							ServerErrorCodes.ErrorDuplicatedEntityName);
					}

					throw;
				}
				catch (Exception ex)
				{
					Log.GetLog().Error(string.Format("RenameFolder failed\n\tfolderID: {0}\n\tnewName: {1}", folderID, newName), ex);
					throw;
				}

				return folderToChange;
			}
		}

		/// <summary>
		/// Move folder to another folder.
		/// </summary>
		/// <param name="folderID">folder to move</param>
		/// <param name="newParentID">parent folder</param>
		/// <exception cref="LogicException">
		/// <span class="excTable">
		/// <span class="exceptionName">ErrorCancelByLogic</span>
		/// <span class="exceptionDesc">{0}</span>
		///	</span>
		/// <span class="excTable">
		/// <span class="exceptionName">ErrorIdNotFolder</span>
		/// <span class="exceptionDesc">{0} is not existing folder ID</span>
		///	</span>
		///	<span class="excTable">
		/// <span class="exceptionName">ErrorFolderMustHaveName</span>
		/// <span class="exceptionDesc">folder must have name</span>
		///	</span>
		///	<span class="excTable">
		/// <span class="exceptionName">ErrorFolderSystemFolder</span>
		/// <span class="exceptionDesc">system folder cannot delete or rename</span>
		///	</span>
		///	<span class="excTable">
		/// <span class="exceptionName">ErrorFolderNotOwnerForChange</span>
		/// <span class="exceptionDesc">user not owner of this folder</span>
		///	</span>
		///	<span class="excTable">
		/// <span class="exceptionName">ErrorFolderNotNewParentOwner</span>
		/// <span class="exceptionDesc">user not owner of new parant folder</span>
		///	</span>
		///	<span class="excTable">
		/// <span class="exceptionName">ErrorFolderCircularMovement</span>
		/// <span class="exceptionDesc">Folder A cannot be subfolder of folder B if folder B is subfolder of folder A</span>
		///	</span>
		///	<span class="excTable">
		/// <span class="exceptionName">ErrorFolderDuplicateName</span>
		/// <span class="exceptionDesc">there are already another folder with same name</span>
		///	</span>
		/// </exception>
		public Folder MoveFolder(long folderID, long newParentID)
		{
			CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
			using (SelraNia.Common.Logging.Log.GetLog().AddWrapperText(session.ToString()))
			{
				Folder folder = null;
				try
				{
					if (OnBeforeMoveFolder != null)
					{
						BeforeMoveFolderEventArgs eventArgs =
							new BeforeMoveFolderEventArgs(folderID, newParentID);
						OnBeforeMoveFolder(this, eventArgs);
						if (eventArgs.Cancel)
							throw new LogicException(string.Format(Messages.Errors.ErrorCancelByLogic, eventArgs.Message),
								ServerErrorCodes.ErrorLogicReturnedFalse);
					}

					// Checked before any lookup, so moving a folder under itself fails without
					// touching the cache.
					if (folderID == newParentID)
					{
						throw new LogicException(Messages.Errors.ErrorFolderCannotBeParent,
							ServerErrorCodes.ErrorBreakConstraints);
					}

					if (Folder.IsSystemFolder(folderID))
					{
						throw new LogicException(Messages.Errors.ErrorFolderCannotMoveSystemFolder,
							ServerErrorCodes.ErrorAccessNotAllowed);
					}

					// Archive is refused as a move target even for folders the caller owns.
					if (newParentID == (long)ABFolderTypes.FT_Archive)
					{
						throw new LogicException(Messages.Errors.ErrorFolderCannotMoveToRecycle,
							ServerErrorCodes.ErrorAccessNotAllowed);
					}
					
					folder = GetValidFolder(folderID);

					Folder newParentFolder = GetValidFolder(newParentID);

					if ((session.AccountID != folder.PrincipalID))
					{
						throw new LogicException(Messages.Errors.ErrorFolderNotOwnerForChange,
							ServerErrorCodes.ErrorAccessNotAllowed);
					}

					// ActionBox is the one parent that need not belong to the caller; any other
					// new parent must be owned by the session account.
					if (newParentID != (long)ABFolderTypes.FT_ActionBox && newParentFolder.PrincipalID != session.AccountID)
                    {
                        throw new LogicException(Messages.Errors.ErrorFolderNotNewParentOwner,
							ServerErrorCodes.ErrorAccessNotAllowed);
					}

					// Guards against circular moves: the new parent may not be any descendant of
					// the folder. The descendants come from the session account's folder list, and
					// the owner check above ensures the folder belongs to that account.
					List<Folder> subFolders = GetSubFolders(folderID);

					foreach (Folder subFolder in subFolders)
					{
						if (subFolder.EntityID == newParentID)
						{
							throw new LogicException(Messages.Errors.ErrorFolderCircularMovement,
								ServerErrorCodes.ErrorBreakConstraints);
						}
					}

					long contextUserID = GetContextUserID(session);

					// Parents whose names contain these fragments are only logged at Error level
					// together with the context user; the move still goes ahead.
					if (!string.IsNullOrEmpty(newParentFolder.Name))
					{
						if (newParentFolder.Name.Contains("חשבונות משותפים") ||
							newParentFolder.Name.ToLower().Contains("delegated accounts") ||
							newParentFolder.Name.ToLower().Contains("deleted items"))
						{
							SelraNia.Common.Logging.Log.ServerLog.Error($"MoveFolder is moving to folder {newParentFolder.Name} by user {contextUserID}");
						}

					}

					FolderCommands.MoveFolder(folderID, newParentID);

					folder = FolderCache.GetFolder(folderID, true);

					if (OnAfterMoveFolder != null)
					{
						OnAfterMoveFolder(this, new AfterMoveFolderEventArgs(folder));
					}

					RaiseEntityUpdated(folder);
				}
				catch (LogicException)
				{
					throw;
				}
				catch (SqlException sqlEx)
				{
					if (sqlEx.Number == 2627 && sqlEx.Message.IndexOf("IX_ABFoldersUniqueName") > 0)
					{
						throw new LogicException(string.Format(Messages.Errors.ErrorFolderDuplicateName, folder.Name),
							ServerErrorCodes.ErrorDuplicatedEntityName);
					}

					throw;
				}
				catch (Exception ex)
				{
					Log.GetLog().Error(string.Format("MoveFolder failed\n\tfolderID: {0}\n\tnewParentID: {1}", folderID, newParentID), ex);
					throw;
				}

				return folder;
			}
		}

		/// <summary>
		/// Delete existing folder
		/// </summary>
		/// <param name="folderID">folder for deleting</param>
		/// <exception cref="LogicException">
		/// <span class="excTable">
		/// <span class="exceptionName">ErrorCancelByLogic</span>
		/// <span class="exceptionDesc">{0}</span>
		///	</span>
		/// <span class="excTable">
		/// <span class="exceptionName">ErrorIdNotFolder</span>
		/// <span class="exceptionDesc">{0} is not existing folder ID</span>
		///	</span>
		///	<span class="excTable">
		/// <span class="exceptionName">ErrorFolderSystemFolder</span>
		/// <span class="exceptionDesc">system folder cannot delete or rename</span>
		///	</span>
		///	<span class="excTable">
		/// <span class="exceptionName">ErrorFolderNotOwnerForChange</span>
		/// <span class="exceptionDesc">user not owner of this folder</span>
		///	</span>
		///	<span class="excTable">
		/// <span class="exceptionName">ErrorFolderSubExist</span>
		/// <span class="exceptionDesc">there are sub folders in this folder</span>
		///	</span>
		///	<span class="excTable">
		/// <span class="exceptionName">ErrorFolderItemsInFolder</span>
		/// <span class="exceptionDesc">there are items in this folder</span>
		///	</span>
		/// </exception>
		public void DeleteFolder(long folderID)
		{
			CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
			using (SelraNia.Common.Logging.Log.GetLog().AddWrapperText(session.ToString()))
			{
				try
				{
					if (OnBeforeDeleteFolder != null)
					{
						BeforeDeleteFolderEventArgs eventArgs =
							new BeforeDeleteFolderEventArgs(folderID);
						OnBeforeDeleteFolder(this, eventArgs);
						if (eventArgs.Cancel)
							throw new LogicException(string.Format(Messages.Errors.ErrorCancelByLogic, eventArgs.Message),
													 ServerErrorCodes.ErrorLogicReturnedFalse);
					}

					Folder folder = GetValidFolder(folderID);

					if (Folder.IsSystemFolder(folderID))
					{
						throw new LogicException(Messages.Errors.ErrorFolderCannotDeleteSystemFolder,
							ServerErrorCodes.ErrorAccessNotAllowed);
					}

					// GetSubFolders applies its own owner check. A non-owner of a non-system
					// folder is therefore rejected there with ErrorFolderOnlyOwner, before the
					// ownership check below is reached.
					List<Folder> subFolders = GetSubFolders(folderID);

					if (subFolders.Count != 0)
					{
						throw new LogicException(Messages.Errors.ErrorFolderSubExist,
							ServerErrorCodes.ErrorBreakConstraints);
					}

					// Documents are counted for the folder's owner; any nonzero count blocks
					// deletion.
					int docCount = FolderCommands.GetDocCount(folderID, folder.PrincipalID);

					if (docCount != 0)
					{
						throw new LogicException(Messages.Errors.ErrorFolderItemsInFolder,
							ServerErrorCodes.ErrorBreakConstraints);
					}

					if (session.AccountID != folder.PrincipalID)
					{
						throw new LogicException(Messages.Errors.ErrorFolderNotOwnerForChange,
							ServerErrorCodes.ErrorAccessNotAllowed);
					}

					FolderCommands.DeleteFolder(folderID);

					FolderCache.GetFolder(folderID, true);

					if (OnAfterDeleteFolder != null)
					{
						OnAfterDeleteFolder(this, new AfterDeleteFolderEventArgs(folderID));
					}

					RaiseEntityDeleted(folder);
				}
				catch (LogicException)
				{
					throw;
				}
				catch (Exception ex)
				{
					Log.GetLog().Error(string.Format("DeleteFolder failed\n\tfolderID: {0}", folderID), ex);
					throw;
				}
			}
		}

		/// <summary>
		/// Create a new folder
		/// </summary>
		/// <param name="parentFolderID">parent folder id</param>
		/// <param name="name">sub folder name</param>
		/// <returns>new folder</returns>
		/// <exception cref="LogicException">
		/// <span class="excTable">
		/// <span class="exceptionName">ErrorCancelByLogic</span>
		/// <span class="exceptionDesc">{0}</span>
		///	</span>
		/// <span class="excTable">
		/// <span class="exceptionName">ErrorFolderNotExist</span>
		/// <span class="exceptionDesc">folder {0} not exist</span>
		///	</span>
		/// <span class="excTable">
		/// <span class="exceptionName">ErrorFolderDuplicateName</span>
		/// <span class="exceptionDesc">there are already another folder with same name</span>
		///	</span>
		/// <span class="excTable">
		/// <span class="exceptionName">ErrorFolderMustHaveName</span>
		/// <span class="exceptionDesc">folder must have name</span>
		///	</span>
		/// </exception>
		public Folder CreateFolder(long parentFolderID, string name)
		{
			CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
			using (SelraNia.Common.Logging.Log.GetLog().AddWrapperText(session.ToString()))
			{
				try
				{
					if (OnBeforeCreateFolder != null)
					{
						BeforeCreateFolderEventArgs eventArgs =
							new BeforeCreateFolderEventArgs(parentFolderID, name);
						OnBeforeCreateFolder(this, eventArgs);
						if (eventArgs.Cancel)
							throw new LogicException(string.Format(Messages.Errors.ErrorCancelByLogic, eventArgs.Message),
								ServerErrorCodes.ErrorLogicReturnedFalse);
					}

					if (name == null || name.Trim().Equals(""))
					{
						throw new LogicException(Messages.Errors.ErrorFolderMustHaveName,
							ServerErrorCodes.ErrorCannotUseRecordName);
					}

					// Only confirms that the parent exists. The parent's owner is not compared
					// with the caller here.
					GetValidFolder(parentFolderID);
					// we are allowed to create folder on behalf of account. sample case: assign document (by internal user) to shared folder of external account
					long contextUserID = GetContextUserID(session);

					// Same trace as in MoveFolder; a matching name is logged but still created.
					if (!string.IsNullOrEmpty(name))
					{
						if (name.Contains("חשבונות משותפים") ||
							name.ToLower().Contains("delegated accounts") ||
							name.ToLower().Contains("deleted items"))
						{
							SelraNia.Common.Logging.Log.ServerLog.Error($"CreateFolder is creating folder {name} by user {contextUserID}");
						}
					}

					// The new folder is owned by contextUserID, which is the delegator's account
					// when the session is an allowed delegate.
					long folderID = FolderCommands.CreateFolder(contextUserID, parentFolderID, name);

					// A zero ID counts as nothing created. No events are raised and the method
					// falls through to return null.
					if (folderID != 0)
					{
						Folder newFolder = FolderCache.GetFolder(folderID);

						if (OnAfterCreateFolder != null)
						{
							OnAfterCreateFolder(this, new AfterCreateFolderEventArgs(newFolder));
						}

						RaiseEntityInserted(newFolder);
						return newFolder;
					}
				}
				catch (LogicException)
				{
					throw;
				}
				catch (SqlException sqlEx)
				{
					if (sqlEx.Number == 2627 && sqlEx.Message.IndexOf("IX_ABFoldersUniqueName") > 0)
					{
						throw new LogicException(string.Format(Messages.Errors.ErrorFolderDuplicateName, name),
							ServerErrorCodes.ErrorDuplicatedEntityName);
					}

					throw;
				}
				catch (Exception ex)
				{
					Log.GetLog().Error(string.Format("CreateFolder failed\n\tparentFolderID: {0}\n\tname: {1}", parentFolderID, name), ex);
					throw;
				}

				return null;
			}
		}

		#endregion

		#region get methods

		/// <summary>
		/// Get all sub folder of given folder
		/// </summary>
		/// <param name="folderID">root folder</param>
		/// <returns>list of all sub folders</returns>
		/// <exception cref="LogicException">
		/// <span class="excTable">
		/// <span class="exceptionName">ErrorIdNotFolder</span>
		/// <span class="exceptionDesc">{0} is not a folder ID</span>
		///	</span>
		/// <span class="excTable">
		/// <span class="exceptionName">ErrorFolderOnlyOwner</span>
		/// <span class="exceptionDesc">only owner of folder {0} can get it</span>
		///	</span>
		/// </exception>
		public List<Folder> GetSubFolders(long folderID)
		{
			CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
			using (SelraNia.Common.Logging.Log.GetLog().AddWrapperText(session.ToString()))
			{
				try
				{
					Folder folder = GetValidFolder(folderID);

					// System folders can be listed by anyone; every other folder only by its
					// owner.
					if (!Folder.IsSystemFolder(folderID) && session.AccountID != folder.PrincipalID)
					{
						throw new LogicException(string.Format(Messages.Errors.ErrorFolderOnlyOwner, folderID),
							ServerErrorCodes.ErrorAccessNotAllowed);
					}

					Principal principal = PrincipalCache.GetPrincipal(session.AccountID);

					List<Folder> folders = new List<Folder>();

					// Only the session account's own folder list is walked. Descendants owned by
					// another principal are not returned, even under a system root.
					GetSubFolders(folderID, principal.Folders, ref folders);

					return folders;
				}
				catch (Exception ex)
				{
					Log.GetLog().Error(string.Format("GetSubFolders failed\n\tfolderID: {0}", folderID), ex);
					throw;
				}
			}
		}

		/// <summary>
		/// Get folders by id list
		/// </summary>
		/// <param name="ids">ids list</param>
		/// <returns>folders list</returns>
		/// <exception cref="LogicException">
		/// <span class="excTable">
		/// <span class="exceptionName">ErrorFolderOnlyOwner</span>
		/// <span class="exceptionDesc">only owner of folder {0} can get it</span>
		///	</span>
		/// </exception>
		public List<Folder> GetFolders(EntityIDDataSet ids)
		{
			CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
			using (SelraNia.Common.Logging.Log.GetLog().AddWrapperText(session.ToString()))
			{
				try
				{
					List<Folder> folders = FolderCache.GetFolders(ids);

					// A null from the cache is passed on as null, not as an empty list.
					if (folders != null)
					{
						foreach (Folder folder in folders)
						{
							// A single folder the caller may not read fails the whole request; no
							// partial list is returned.
							if (!Folder.IsSystemFolder(folder.EntityID) && folder.PrincipalID != session.AccountID)
							{
								throw new LogicException(string.Format(Messages.Errors.ErrorFolderOnlyOwner, folder.EntityID),
									ServerErrorCodes.ErrorAccessNotAllowed);
							}
						}
						return folders;
					}

					return null;
				}
				catch (Exception ex)
				{
					Log.GetLog().Error(string.Format("GetFolders failed\n\tids: {0}", ids), ex);
					throw;
				}
			}
		}

		
		/// <summary>
		/// Gets the folders for the given user.
		/// </summary>
		public List<FolderItem> GetUserFolders(long userID, bool filterEmpty = false)
		{
			Log.GetLog().Debug($"Entering GetUserFolders, userID: {userID}, filterEmpty: {filterEmpty.ToString()}");

			List<FolderItem> userFolders = new List<FolderItem>();

			Database db = DataUtil.GetDB();

			Sql sql = TopSql.StoredProcedures.SelraNia.GetUserFolders(userID, filterEmpty);
			List<ABFolder> abFolders = db.Fetch<ABFolder>(sql);

			Log.GetLog().Debug($"Got user folders, folders count: {abFolders.Count}");
			
			// Every row must carry a ParentFolderID, because Nullable.Value throws
			// InvalidOperationException on a row without one.
			userFolders = abFolders.ConvertAll<FolderItem>(folder => new FolderItem()
			{
				FolderID = folder.FolderID,
				Name = folder.Name,
				ParentFolderID = folder.ParentFolderID.Value,
				PrincipalID = folder.PrincipalID
			});

			Log.GetLog().Debug("Exiting GetUserFolders");
			return userFolders;
		}
		#endregion

		#region Private Methods

		/// <summary>
		/// Creates a new folder.
		/// </summary>
		/// <param name="folderID">Folder ID. if not 0 the folder will be updated.</param>
		/// <param name="userID">The user ID.</param>
		/// <param name="parentFolderID">The parent folder ID.</param>
		/// <param name="folderName">Name of the folder.</param>
		/// <returns>ID of the new folder.</returns>
		public long CreateFolder(long folderID, long userID, long parentFolderID, string folderName)
		{
			Log.GetLog().Debug($"Entring CreateFolder, userID: {userID}, parentFolderID: {parentFolderID}, folderName: {folderName}");

			Database db = DataUtil.GetDB();

			Log.GetLog().Debug("Checking if the user already has a folder with the same name");
			
			// Exact-name match among the same owner's folders under the same parent. It runs
			// before the reserved-name and blank-name checks below.
			List<ABFolder> abFolders = db.FetchWhere<ABFolder>(f => f.PrincipalID == userID && f.Name == folderName && f.ParentFolderID == parentFolderID);
			if (abFolders.Count > 0)
			{
				throw new LogicException(string.Format(Messages.Errors.ErrorFolderDuplicateName, folderName),
								ServerErrorCodes.ErrorDuplicatedFolderName);
			}

			Log.GetLog().Debug("Creating Folder");

			// These two names, compared case-insensitively, are refused with the duplicate-name
			// error under any parent.
			if (folderName?.ToLower() == "ab today" || folderName?.ToLower() == "actionbox")
			{
				throw new LogicException(string.Format(Messages.Errors.ErrorFolderDuplicateName, folderName),
												ServerErrorCodes.ErrorDuplicatedFolderName);
			}
			else if (folderName == null || folderName.Trim().Equals(""))
			{
				throw new LogicException(Messages.Errors.ErrorFolderMustHaveName,
					ServerErrorCodes.ErrorCannotUseRecordName);
			}

			ABFolder folder = new ABFolder()
			{
				FolderID = folderID,
				Name = folderName,
				ParentFolderID = parentFolderID,
				PrincipalID = userID,
				TStamp = 1
			};

			// A positive folderID updates that row in place; zero or a negative value inserts a
			// new row. TStamp is written as 1 either way, and the returned ID is read from the
			// entity after the write.
			if (folderID > 0)
			{
				db.Update(folder);
			}
			else
			{
				db.Insert(folder);
			}
			return folder.FolderID;
		}

		/// <summary>
		/// Deletes the folder.
		/// </summary>
		/// <param name="userID">The user ID.</param>
		/// <param name="folderID">The folder ID.</param>
		public bool DeleteFolder(long userID, long folderID)
		{
			Log.GetLog().Debug($"Entring DeleteFolder, userID: {userID}, folderID: {folderID}");

			Database db = DataUtil.GetDB();
			Log.GetLog().Debug("Checking if the folder belongs to the user");

			// Lookup and ownership check in one query. No row means either the folder does not
			// exist or userID does not own it, and both cases give ErrorFolderNotOwnerForChange.
			// The row found here is the one deleted at the end.
			List<ABFolder> abFolders = db.FetchWhere<ABFolder>(f => f.FolderID == folderID && f.PrincipalID == userID);

			if (abFolders == null || abFolders.Count == 0)
			{
				throw new LogicException(Messages.Errors.ErrorFolderNotOwnerForChange, ServerErrorCodes.ErrorDuplicatedFolderName);
			}

			Log.GetLog().Debug("Checking if the folder has sub folders");

			// Child rows are counted for every owner, not only userID, so any child blocks
			// deletion.
			List<ABFolder> subFolders = db.FetchWhere<ABFolder>(f => f.ParentFolderID == folderID);

			if (subFolders.Count > 0)
			{
				throw new LogicException(Messages.Errors.ErrorFolderSubExist, ServerErrorCodes.ErrorDuplicatedFolderName);
			}

			Log.GetLog().Debug("Checking if the folder is empty");
			List<ABDocPrincipal> docs = db.FetchWhere<ABDocPrincipal>(dp => dp.FolderID == folderID);
			if (docs.Count > 0)
			{
				List<int> autoArchiveStatuses = new List<int>() { 1, 2, 3, 4, 5, 11, 12, 17 };

				// Re-query limited to the same statuses as the update below, with a null
				// UserStatus counted as matching. It only decides whether the ActionBox update
				// runs and which DocID/PrincipalID pairs get logged.
				docs = db.FetchWhere<ABDocPrincipal>(dp => dp.FolderID == folderID && (dp.UserStatus == null || autoArchiveStatuses.Contains(dp.UserStatus.Value)));
				string query;
				if(docs.Count > 0)
				{
					// Documents with no UserStatus or one of the listed statuses go back to
					// ActionBox, with their current folder saved in OldFolderID. This must run
					// before the archive update below, which takes every row still pointing at the
					// folder; in the other order these rows would land in Archive instead.
					query = $@"
update ABDocPrincipals
set OldFolderID = FolderID, FolderID = {(int)ABFolderTypes.FT_ActionBox}
where FolderID = @FolderID and( UserStatus is null " + $@" or UserStatus in ({string.Join(",", autoArchiveStatuses)}))";
					var folderIDParam = new { FolderID = folderID };
					db.Execute(query, folderIDParam);


					List<string> docPrincipalToMove = new List<string>();
					docs.ForEach(d => { docPrincipalToMove.Add($"DocID: {d.DocID} PrincipalID:{d.PrincipalID}"); });
						Log.GetLog().DebugFormat("There are items in the folder, moveimg items to ActionBox folder. folderID {0} , items to principal {1}", folderID, string.Join(", ", docPrincipalToMove));
				}
				Log.GetLog().Debug($"moving items to archive from folder {folderID}");
				// Whatever is still in the folder after the ActionBox move goes to Archive, again
				// saving the prior folder in OldFolderID. After both updates no ABDocPrincipals
				// row points at the folder deleted below.
				query = $"UPDATE ABDocPrincipals SET OldFolderID = FolderID, FolderID = {(int)ABFolderTypes.FT_Archive} WHERE FolderID = {folderID}";
				db.Execute(query);
			}

			Log.GetLog().Debug("Deleting folder");

			// Deletes the row found by the owner query, once its documents have been moved out.
			// The method returns true whenever it gets this far; failures surface as exceptions.
			db.Delete(abFolders[0]);

			Log.GetLog().Debug("Exiting DeleteFolder");
			return true;
		}

		/// <summary>
		/// Moves items to a folder.
		/// </summary>
		/// <param name="userID">The user ID.</param>
		/// <param name="docIDs">List of items ids</param>
		/// <param name="folderID">ids of folder to move to</param>
		/// <param name="oldFolderID">id of folder to move from</param>
		public bool MoveToFolder(long userID, List<long> docIDs, long folderID, long oldFolderID)
		{
			// docIDs must not be null, since string.Join in this log line would throw
			// ArgumentNullException before any work is done.
			Log.GetLog().Debug($"Entring MoveToFolder, userID: {userID}, docIDs: {string.Join(",", docIDs)}, folderID: {folderID}, oldFolderID: {oldFolderID}");

			// Documents are brought into the main database before the folder move is applied to
			// them.
			ArchiveLogic.Modal.MoveToMainDB(docIDs);
			GlobalSettings.Logic.DocLogic.MoveToFolder(oldFolderID, folderID, docIDs.ToArray());

			foreach (long docID in docIDs)
			{
				// One polling entry is added per document. It is recorded with the context user
				// from the thread session first and userID second.
				PollingCommands.AddEntry(GetContextUserID(), userID, docID, DistributionEntityTypeEnum.Doc,
					DistributionEventTypeEnum.MoveToFolder);
			}

			Log.GetLog().Debug("Exiting MoveToFolder");
			return true;
		}

		#endregion

		/// <summary>
		/// Gets the context user ID.
		/// </summary>
		public static long GetContextUserID()
		{
			return GetContextUserID(CommonSessionInfo.GetThreadSession());
		}

		/// <summary>
		/// Gets the context user ID.
		/// </summary>
		/// <param name="session">The session.</param>
		/// <returns></returns>
		public static long GetContextUserID(CommonSessionInfo session)
		{
			// A delegate acts as the delegator's account only when PrincipalLogic allows that
			// delegate to manage folders. Otherwise, and for non-delegates, the session's UserID
			// is used. Example: for delegate user 7 on account 3, the result is 3 with permission
			// and 7 without.
			bool actuallyDoIBestowGoodOnThee =
				session.IsDelegate && PrincipalLogic.AllowDelegateManageFolders(session.AccountID, session.UserID);

			if (!actuallyDoIBestowGoodOnThee)
			{
				return session.UserID;
			}
			else
			{
				//else, return the ID of the actual delegator(principal).
				return session.AccountID;
			}
		}

		private void GetSubFolders(long folderID, List<Folder> allFolders, ref List<Folder> subFolders)
		{
			// Depth-first walk in which each child's descendants are added before the child
			// itself. Example: with A containing B and B containing C, a call for A yields [C, B].
			// Only folders in allFolders are searched.
			List<Folder> result = allFolders.FindAll(delegate (Folder x) { return x.ParentFolder == folderID; });

			if (result.Count == 0)
			{
				return;
			}

			foreach (Folder folder in result)
			{
				GetSubFolders(folder.EntityID, allFolders, ref subFolders);
			}

			subFolders.AddRange(result);
		}

		/// <summary>
		/// Every public folder operation resolves IDs through here, so an unknown ID always
		/// surfaces as ErrorIdNotFolder with ErrorEntityNotExist.
		/// </summary>
		private Folder GetValidFolder(long folderID)
		{
			Folder folder = FolderCache.GetFolder(folderID, true);
			if (folder == null)
			{
				throw new LogicException(string.Format(Messages.Errors.ErrorIdNotFolder, folderID),
					ServerErrorCodes.ErrorEntityNotExist);
			}

			return folder;
		}

		public delegate void AfterChangeFolderNameEventHandler(object sender, AfterChangeFolderNameEventArgs args);

		public delegate void AfterCreateFolderEventHandler(object sender, AfterCreateFolderEventArgs args);

		public delegate void AfterDeleteFolderEventHandler(object sender, AfterDeleteFolderEventArgs args);

		public delegate void AfterMoveFolderEventHandler(object sender, AfterMoveFolderEventArgs args);

		public delegate void BeforeChangeFolderNameEventHandler(object sender, BeforeChangeFolderNameEventArgs args);

		public delegate void BeforeCreateFolderEventHandler(object sender, BeforeCreateFolderEventArgs args);

		public delegate void BeforeDeleteFolderEventHandler(object sender, BeforeDeleteFolderEventArgs args);

		public delegate void BeforeMoveFolderEventHandler(object sender, BeforeMoveFolderEventArgs args);
	}
}
