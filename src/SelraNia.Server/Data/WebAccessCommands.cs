/*
 * Loads the details of one document for one user into a GridItemDetails through the
 * GetGridItemDetails procedure, using a pooled command bound to the current ConnectionContext. It
 * reads only the first row of the result, turns null columns into zero, NULL_DATE or false, and
 * opens and closes the connection only when it was not already open. Any failure is rethrown with
 * the document and user IDs in the message.
 */
using System;
using System.Data.SqlClient;
using SelraNia.Common.Types;
using System.Data;

namespace SelraNia.Server.Data
{
    public class WebAccessCommands
    {
        private static CommandPool poolGetGridItemDetails;
        /// <summary>
        /// Gets all the details for wen-access app for a grid item.
        /// </summary>
        /// <param name="docID">The item id.</param>
        /// <param name="principalID">The user id.</param>
        /// <returns>The grid item details.</returns>
        public static GridItemDetails GetGridItemDetails(long docID, long principalID)
        {
            if (poolGetGridItemDetails == null)
            {
                SqlCommand command = CommandHelper.GetCommand("GetGridItemDetails");
                // The pool name comes from CommandText, which the name-based GetCommand sets to
                // the procedure name.
                poolGetGridItemDetails = new CommandPool(command.CommandText, command);
            }

            GridItemDetails gridItemDetails = new GridItemDetails();

            using (PooledCommand command = poolGetGridItemDetails.GetCommand())
            using (ConnectionContext context = ConnectionContext.Current)
            {
                // Binding to the current context gives the command that context's connection
                // before any parameters are set.
                context.BindCommand(command.Command);

                command.Command.Parameters["@DocID"].Value = docID;
                command.Command.Parameters["@PrincipalID"].Value = principalID;

                bool close = false;
                try
                {
                    // The connection is opened only if it is closed, and close records this so
                    // that a connection the caller already had open is left open.
                    if (command.Command.Connection.State == ConnectionState.Closed)
                    {
                        command.Command.Connection.Open();
                        close = true;
                    }
                    using (SqlDataReader dr = command.Command.ExecuteReader())
                    {
                        // If no row comes back, the returned object keeps its defaults and ItemID
                        // is never set.
                        if (dr.Read())
                        {
                            gridItemDetails.ItemID = docID;

                            int iDr = dr.GetOrdinal("DocType");
                            // A null DocType, UserStatus or AccessRight becomes the enum's zero
                            // value.
                            gridItemDetails.ItemType = dr.IsDBNull(iDr) ? 0 : (DocTypeEnum)dr.GetInt32(iDr);

                            iDr = dr.GetOrdinal("CustomTemplateID");
                            gridItemDetails.TypeID = dr.IsDBNull(iDr) ? 0 : dr.GetInt64(iDr);

                            iDr = dr.GetOrdinal("UserStatus");
                            gridItemDetails.Status = dr.IsDBNull(iDr) ? 0 : (StatusEnum)dr.GetInt32(iDr);

                            iDr = dr.GetOrdinal("AccessRight");
                            gridItemDetails.Right = dr.IsDBNull(iDr) ? 0 : (DocRightsEnum)dr.GetInt32(iDr);

                            iDr = dr.GetOrdinal("DueDate");
                            // Null dates become Entity.NULL_DATE instead of DateTime.MinValue.
                            gridItemDetails.DueDate = dr.IsDBNull(iDr) ? SelraNia.Common.Entities.Entity.NULL_DATE : dr.GetDateTime(iDr);

                            iDr = dr.GetOrdinal("ModifiedOn");
                            gridItemDetails.ModifiedOnDate = dr.IsDBNull(iDr) ? SelraNia.Common.Entities.Entity.NULL_DATE : dr.GetDateTime(iDr);

                            iDr = dr.GetOrdinal("IsDirty");
                            gridItemDetails.Read = dr.IsDBNull(iDr) ? false : dr.GetBoolean(iDr);

                            // IsActionDoc is read only for QuickDoc items. Such an item counts as
                            // a quick doc only when IsActionDoc is 0, and every other item type
                            // gets false.
                            if (gridItemDetails.ItemType == DocTypeEnum.QuickDoc)
                            {
                                iDr = dr.GetOrdinal("IsActionDoc");
                                gridItemDetails.IsQuickDoc = dr.GetInt32(iDr) == 0;
                            }
                            else
                            {
                                gridItemDetails.IsQuickDoc = false;
                            }
                        }
                        dr.Close();
                    }
                }
                catch (Exception ex)
                {
                    string msg = String.Format("Failed to retrieve item #{0} for user #{1}. See inner exception.", docID, principalID);
                    throw new Exception(msg, ex);
                }
                finally
                {
                    // The context is closed only when this method opened the connection itself.
                    if (close)
                    {
                        context.Close();
                    }
                }
            }
            return gridItemDetails;
        }
    }
}
