/*
 * Builds a parameterized UPDATE statement for a DataTable's table: the constructor starts "Update
 * <table> set ", each AddParameter adds "col=@col" with its value, and reading Command appends the
 * where clause once and sets CommandText. For example, columns A and B with "ID=1" give "Update T
 * set A=@A,B=@B where ID=1". The type is marked obsolete as an error, so any code that refers to
 * it fails to compile.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

using SelraNia.Common;

namespace SelraNia.Server.Data
{
    [System.Obsolete("UpdateCommand is obsolete.", true)]
    public class UpdateCommand
    {
        private SqlCommand cmd = new SqlCommand();
        private StringBuilder sql;
        private string whereClause;
        private bool commandIsClosed;

        public UpdateCommand( DataTable table, string whereClause )
        {
            sql = new StringBuilder( "Update " + table.TableName + " set " );
            this.whereClause = whereClause;
        }

        public void AddParameter( DataColumn col, object value )
        {
            if( cmd.Parameters.Count > 0 )
                sql.Append( "," );

            sql.Append( col.ColumnName );

            sql.Append( "=" );

            sql.Append( "@" );

            sql.Append( col.ColumnName );

            // A null value is bound as DBNull.Value.
            if( value == null )
                value = DBNull.Value;
            cmd.Parameters.AddWithValue( "@" + col.ColumnName, value );
        }

        private void CloseCommand()
        {
            sql.Append( " where " );
            sql.Append( whereClause );
            cmd.CommandText = sql.ToString();
            commandIsClosed = true;
        }

        public SqlCommand Command
        {
            get
            {
                // The where clause is added only on the first read; later reads return the same
                // command unchanged.
                if( !commandIsClosed )
                    CloseCommand();

                return cmd;
            }
        }	
    }
}
