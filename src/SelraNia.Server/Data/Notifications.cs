/*
 * Records one notification row for a document and user through the AddNotification stored
 * procedure, reusing a lazily built CommandPool. Unlike the other command classes, it assigns each
 * parameter value by name before executing the command.
 */
using System;
using System.Data;
using SelraNia.Common.Entities;
using SelraNia.Server.Data;
using SelraNia.Common.Types;


namespace SelraNia.Server.Data
{
    public class NotificationCommands : BaseCommands
    {
        //a.n
        #region AddNotification
        private static CommandPool poolAddNotification;
        /// <summary>
        /// notificationType and messageType are sent as VarChar(10). sender, recipient flag and
        /// first activity ID are stored alongside them.
        /// </summary>
        public static void AddNotification(
            long docID,
            long userID,
            string notificationType,
            string messageType,
            long accountID,
            long firstActivityID,
            bool isTo,
            long senderID)
        {
            if (poolAddNotification == null)
            {
                System.Data.SqlClient.SqlCommand cmd = CustomSqlCommand();
                cmd.CommandText = "dbo.[AddNotification]";
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@RETURN_VALUE", SqlDbType.Int, 4, ParameterDirection.ReturnValue, false, 0, 0, String.Empty, DataRowVersion.Current, null));
                cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@DocID", SqlDbType.BigInt, 8));
                cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@UserID", SqlDbType.BigInt, 8));
                cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@NotificationType", SqlDbType.VarChar, 10));
                cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@MessageType", SqlDbType.VarChar, 10));
                cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@AccountID", SqlDbType.BigInt, 8));
                cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@FirstActivityID", SqlDbType.BigInt, 8));
                cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@IsTo", SqlDbType.Bit, 1));
                cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@SenderID", SqlDbType.BigInt, 8));
                poolAddNotification = new CommandPool("AddNotification", cmd);
            }
            using (PooledCommand cmd = poolAddNotification.GetCommand())
            {
                // Values are assigned directly on the pooled command's parameters, so
                // ExecuteNonQuery is called with no extra argument list.
                cmd.Parameters["@DocID"].Value = docID;
                cmd.Parameters["@UserID"].Value = userID;
                // ToString on a string returns the same text; a null notificationType or
                // messageType throws a NullReferenceException here.
                cmd.Parameters["@NotificationType"].Value = notificationType.ToString();
                cmd.Parameters["@MessageType"].Value = messageType.ToString();
                cmd.Parameters["@AccountID"].Value = accountID;
                cmd.Parameters["@FirstActivityID"].Value = firstActivityID;
                cmd.Parameters["@IsTo"].Value = isTo;
                cmd.Parameters["@SenderID"].Value = senderID;

                CommandUtils.ExecuteNonQuery(cmd);
            }
        }

        #endregion AddNotification
    }
}
