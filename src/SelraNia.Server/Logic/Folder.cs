using System;
using System.Web;
using System.Data.SqlClient;
using SelraNia.Common.Entities;


namespace SelraNia.Server.Logic
{
    #region Folder events

    /// <summary>
    /// Manages the event that should be raised before creating a folder
    /// </summary>
    public class BeforeCreateFolderEventArgs : CancellableEventArgs
    {
        /// <summary>
        /// A before-create event can carry only the proposed name and parent, since no folder
        /// object or ID exists yet.
        /// </summary>
        private string name;
        private long parentFolderID;

        /// <summary>
        /// Before creating a folder a <see cref="BeforeCreateFolderEventArgs"/> parameter should be passed.
        /// </summary>
        /// <param name="parentFolderID">The ID of folder folder object that will be the parent of the newly created folder.</param>
        public BeforeCreateFolderEventArgs(long parentFolderID, string name)
        {
            // The constructor takes the parent ID before the name, the reverse of the field order.
            // Nothing is checked here, so a null or empty name reaches handlers unchanged.
            this.name = name;
            this.parentFolderID = parentFolderID;
        }

        /// <summary>
        /// The name of the new folder.
        /// </summary>
        public string Name
        {
            // There is no setter, so handlers can read the proposed name but cannot substitute a
            // different one.
            get { return name; }
        }

        /// <summary>
        /// The parent folder ID of the new folder.
        /// </summary>
        public long ParentFolderID
        {
            get { return parentFolderID; }
        } 
    }

    /// <summary>
    /// Manages the event that should be raised after a folder creation
    /// </summary>
    public class AfterCreateFolderEventArgs : EventArgs
    {
        /// <summary>
        /// Unlike the before-events, which carry IDs and proposed values, the after-events hand out
        /// the folder object that resulted from the operation.
        /// </summary>
        private Folder folder;

        /// <summary>
        /// After creating a folder a <see cref="AfterCreateFolderEventArgs"/> parameter should be passed.
        /// </summary>
        /// <param name="folder">The folder object created after creating the folder.</param>
        public AfterCreateFolderEventArgs(Folder folder)
        {
            // A null folder is accepted without a check and comes back as a null FolderEntity.
            this.folder = folder;
        }

        /// <summary>
        /// The newly created folder object.
        /// </summary>
        public Folder FolderEntity
        {
            get { return folder; }
        } 
    }

    /// <summary>
    /// Manages the event that should be raised before changing a folder's name
    /// </summary>
    public class BeforeChangeFolderNameEventArgs : CancellableEventArgs
    {
        private long folderID;
        private string newName;

        /// <summary>
        /// Before changing a folder's name a <see cref="BeforeChangeFolderNameEventArgs"/> parameter should be passed.
        /// </summary>
        /// <param name="folderID">ID of the folder whose name will be changed.</param>
        /// <param name="newName">The new name designated for the folder.</param>
        public BeforeChangeFolderNameEventArgs(long folderID, string newName)
        {
            this.folderID = folderID;
            // newName is stored as given. A null, empty or unchanged name is not rejected here.
            this.newName = newName;
        }

        /// <summary>
        /// The ID of the folder.
        /// </summary>
        public long FolderID
        {
            get { return folderID; }
        }

        /// <summary>
        /// The new name of the folder.
        /// </summary>
        public string NewName
        {
            get { return newName; }
        } 
    }

    /// <summary>
    /// Manages the event that should be raised after changing a folder's name
    /// </summary>
    public class AfterChangeFolderNameEventArgs : EventArgs
    {
        private  Folder folder;

        /// <summary>
        /// After changing a folder's name a <see cref="AfterChangeFolderNameEventArgs"/> parameter should be passed.
        /// </summary>
        /// <param name="folder">The folder object for which the name was changed.</param>
        public AfterChangeFolderNameEventArgs(Folder folder)
        {
            this.folder = folder;
        }

        /// <summary>
        /// The folder object.
        /// </summary>
        public Folder FolderEntity
        {
            get { return folder; }
        } 
    }

    /// <summary>
    /// Manages the event that should be raised before deleting a folder
    /// </summary>
    public class BeforeDeleteFolderEventArgs : CancellableEventArgs
    {
        /// <summary>
        /// The deletion is described by the ID alone; the folder's contents and child folders are
        /// not part of these arguments.
        /// </summary>
        private long folderID;

        /// <summary>
        /// Before deleting a folder a <see cref="BeforeDeleteFolderEventArgs"/> parameter should be passed.
        /// </summary>
        /// <param name="folderID">The ID of the folder that will be deleted.</param>
        public BeforeDeleteFolderEventArgs(long folderID)
        {
            this.folderID = folderID;
        }

        /// <summary>
        /// The ID of the folder to be deleted.
        /// </summary>
        public long FolderID
        {
            get { return folderID; }
        }
    }

    /// <summary>
    /// Manages the event that should be raised AFTER deleting a folder
    /// </summary>
    public class AfterDeleteFolderEventArgs : EventArgs
    {
        /// <summary>
        /// Only the ID is kept because the folder is already deleted when this is raised, so there
        /// is no entity left to hand over.
        /// </summary>
        private long folderID;

        /// <summary>
        /// After deleting a folder a <see cref="AfterDeleteFolderEventArgs"/> parameter should be passed.
        /// </summary>
        /// <param name="folderID">ID of the deleted folder.</param>
        public AfterDeleteFolderEventArgs(long folderID)
        {
            this.folderID = folderID;
        }

        /// <summary>
        /// The ID of the deleted folder.
        /// </summary>
        public long FolderID
        {
            get { return folderID; }
        }

    }

    /// <summary>
    /// Manages the event that should be raised before moving a folder to a different location
    /// </summary>
    public class BeforeMoveFolderEventArgs : CancellableEventArgs
    {
        private long folderID;
        private long newParentFolderID;

        /// <summary>
        /// Before moving a folder to a different parent folder a <see cref="BeforeMoveFolderEventArgs"/> parameter should be passed.
        /// </summary>
        /// <param name="folderID">The ID of the folder that will be moved.</param>
        /// <param name="newParentFolderID">The ID of the folder that will be the new parent of the moved folder.</param>
        public BeforeMoveFolderEventArgs(long folderID, long newParentFolderID)
        {
            // Both arguments are long, so swapping folderID and newParentFolderID still compiles;
            // callers must pass the folder being moved first and the target parent second.
            this.folderID = folderID;
            this.newParentFolderID = newParentFolderID;
        }

        /// <summary>
        /// The ID of the folder that will be moved.
        /// </summary>
        public long FolderID
        {
            get { return folderID; }
        }

        /// <summary>
        /// The ID of the folder that will be the new parent folder of the folder with the ID that is set while creating the <see cref="BeforeMoveFolderEventArgs"/> object.
        /// </summary>
        public long NewParentFolderID
        {
            // As with the name, both IDs are exposed read-only, so handlers cannot redirect the
            // move to another parent.
            get { return newParentFolderID; }
        }
    }

    /// <summary>
    /// Manages the event that should be raised after moving a folder to a different location
    /// </summary>
    public class AfterMoveFolderEventArgs : EventArgs
    {
        private Folder folder;

        /// <summary>
        /// After moving a folder to another location a <see cref="AfterMoveFolderEventArgs"/> parameter should be passed.
        /// </summary>
        /// <param name="folder">The folder object whose location has changed after the function call.</param>
        public AfterMoveFolderEventArgs(Folder folder)
        {
            this.folder = folder;
        }

        /// <summary>
        /// The folder object whose location has changed after the function call
        /// </summary>
        public Folder FolderEntity
        {
            get { return folder; }
        } 
    }

    #endregion
}
