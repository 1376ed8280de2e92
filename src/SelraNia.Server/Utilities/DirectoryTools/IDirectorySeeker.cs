/*
 * Contract for searching a directory with a query string, choosing exact or inexact matching, and
 * returning the matching objects as a list.
 */
using System.Collections.Generic;

namespace SelraNia.Server.Utilities.DirectoryTools
{
    public interface IDirectorySeeker
    {
        IList<DirectoryObject> Seek(string query, bool exact);
    }
}
