/*
 * Runs the stored procedures for SaaS users: adding an invited user, reading a user by email, and
 * setting a user's details or status. Each method creates its static CommandPool from procedure
 * metadata on its first call. After that it borrows a pooled command and passes its arguments in
 * order. The pool fields are declared after the methods that use them, which makes no difference
 * to how they behave.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using SelraNia.Common.Entities;
using SelraNia.Common.Types;

namespace SelraNia.Server.Data
{
    /// <summary>
    /// Sealed and has only static members. Unlike the other command classes here, it does not
    /// derive from BaseCommands.
    /// </summary>
    public sealed class SaasCommands
    {
        /// <summary>
        /// Registers the email together with the inviting user's ID and a guid string, passed in
        /// that order to SaasAddUser.
        /// </summary>
        public static void AddSaasUser(String email, long invitedBy, String guid)
        {
            if (poolAddUser == null)
            {
                SqlCommand command = CommandHelper.GetCommand("SaasAddUser");
                poolAddUser = new CommandPool("SaasAddUser", command);
            }
            using (PooledCommand command = poolAddUser.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(command, email, invitedBy, guid);
            }
        }
        /// <summary>
        /// Holds string constants for column names, so that the same literal values are used
        /// wherever those columns are read.
        /// </summary>
        public sealed class Columns
        {
            public const string UserID = "UserID";
            public const string Guid = "Guid";
            public const string Status = "Status";
            public const string Name = "Name";
            
        }
        private static CommandPool poolAddUser;

        /// <summary>
        /// Returns the rows that SaasGetUser gives back for the email, as a new DataTable on every
        /// call.
        /// </summary>
        public static DataTable GetSaasUser(String email)
        {
            if (poolGetUser == null)
            {
                SqlCommand command = CommandHelper.GetCommand("SaasGetUser");
                poolGetUser = new CommandPool("SaasGetUser", command);
            }

            DataTable dataTable = new DataTable();
            using (PooledCommand command = poolGetUser.GetCommand())
            {
                CommandUtils.ExecuteQuery(command, dataTable, email);
            }
            return dataTable;
        }
        private static CommandPool poolGetUser;

        public static void SetSaasUserDetails(String email, String name, String title, String company, String phone)
        {
            if (poolSetUserDetails == null)
            {
                SqlCommand command = CommandHelper.GetCommand("SaasSetUserDetails");
                poolSetUserDetails = new CommandPool("SaasSetUserDetails", command);
            }
            using (PooledCommand command = poolSetUserDetails.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(command, email, name, title, company, phone);
            }
        }
        private static CommandPool poolSetUserDetails;

        /// <summary>
        /// Sends the status enum as it is, next to the email, to SaasSetUserStatus.
        /// </summary>
        public static void SetSaasUserStatus(string email, SaasUserStatus status)
        {
            if (poolSetUserStatus == null)
            {
                SqlCommand command = CommandHelper.GetCommand("SaasSetUserStatus");
                poolSetUserStatus = new CommandPool("SaasSetUserStatus", command);
            }
            using (PooledCommand command = poolSetUserStatus.GetCommand())
            {
                CommandUtils.ExecuteNonQuery(command, email, status);
            }
        }
        private static CommandPool poolSetUserStatus;
    }
}
