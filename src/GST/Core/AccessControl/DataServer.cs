using System;
using System.Data;
using System.Data.SqlClient;

namespace GST.Core.AccessControl
{
    /// <summary>A session with the database: T-SQL text, optionally inside one transaction.</summary>
    public abstract class DataServer
    {
        protected readonly string ConnectionString;
        private SqlConnection transactionConnection;
        private SqlTransaction transaction;

        protected DataServer(string connectionString)
        {
            ConnectionString = connectionString;
        }

        protected abstract SqlConnection NewConnection();

        public void BeginTransaction()
        {
            // An open transaction is rolled back and its connection closed first, so a second
            // Begin never leaves the earlier one pending.
            AbortTransaccion();
            transactionConnection = NewConnection();
            transactionConnection.Open();
            transaction = transactionConnection.BeginTransaction();
        }

        public void EndTransaction()
        {
            // Without a transaction there is nothing to commit; statements already ran on their
            // own connections.
            if (transaction == null)
                return;
            try
            {
                transaction.Commit();
            }
            finally
            {
                // The connection is disposed even when the commit throws, and the transaction is
                // cleared, so the next call runs without one.
                Close();
            }
        }

        public void AbortTransaccion()
        {
            if (transaction == null)
                return;
            try
            {
                // A rollback that throws (for example on a broken connection) is swallowed so the
                // connection is still released below.
                transaction.Rollback();
            }
            catch (Exception)
            {
            }
            finally
            {
                Close();
            }
        }

        private void Close()
        {
            transaction = null;
            // Close runs only after a null check on transaction, and transaction is only set
            // alongside transactionConnection, so it is not null here.
            transactionConnection.Dispose();
            transactionConnection = null;
        }

        /// <summary>Runs the text on the open transaction, or on its own connection that closes with the reader.</summary>
        public SqlDataReader GetReaderSQL(string sql)
        {
            // Inside a transaction the reader shares the one connection; without MARS it must be
            // disposed before the next command on this session.
            if (transaction != null)
                return NewCommand(sql, transactionConnection).ExecuteReader();
            SqlConnection connection = NewConnection();
            try
            {
                connection.Open();
                // CloseConnection ties the connection to the reader: disposing the reader closes
                // it, so the caller must dispose the reader.
                return NewCommand(sql, connection).ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch
            {
                // If Open or ExecuteReader throws, no reader owns the connection, so it is
                // released here.
                connection.Dispose();
                throw;
            }
        }

        /// <summary>Runs a statement and answers the rows it changed.</summary>
        public int ExecuteSQL(string sql)
        {
            if (transaction != null)
                return NewCommand(sql, transactionConnection).ExecuteNonQuery();
            using (SqlConnection connection = NewConnection())
            {
                connection.Open();
                return NewCommand(sql, connection).ExecuteNonQuery();
            }
        }

        /// <summary>Runs the text and answers the first column of its first row, null when there is none.</summary>
        public object GetScalarSQL(string sql)
        {
            object value;
            if (transaction != null)
                value = NewCommand(sql, transactionConnection).ExecuteScalar();
            else
                using (SqlConnection connection = NewConnection())
                {
                    connection.Open();
                    value = NewCommand(sql, connection).ExecuteScalar();
                }
            // ExecuteScalar gives null when there are no rows and DBNull.Value for a NULL column;
            // both come back as null.
            return value == DBNull.Value ? null : value;
        }

        private SqlCommand NewCommand(string sql, SqlConnection connection)
        {
            // The transaction is null outside a transaction, which SqlCommand accepts; inside one
            // it must be passed or the command fails.
            return new SqlCommand(sql, connection, transaction) { CommandType = CommandType.Text };
        }

        /// <summary>A literal for T-SQL text: quoted and escaped, or NULL.</summary>
        public static string Str(string value)
        {
            // Doubling single quotes keeps the value one literal: O'Brien becomes 'O''Brien'.
            return value == null ? "NULL" : "'" + value.Replace("'", "''") + "'";
        }

        public static string Num(decimal? value)
        {
            // Invariant culture keeps the point as the decimal separator: 12.5 gives 12.5, never
            // 12,5.
            return value == null ? "NULL" : value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string Date(DateTime? value)
        {
            return value == null ? "NULL" : "'" + value.Value.ToString("yyyy-MM-dd HH:mm:ss.fff") + "'";
        }

        /// <summary>A binary constant of T-SQL: 0x and the hex of the bytes.</summary>
        public static string Bytes(byte[] value)
        {
            // The bytes 0x0A and 0xFF give 0x0AFF; an empty array gives 0x, an empty binary value.
            return value == null ? "NULL" : "0x" + BitConverter.ToString(value).Replace("-", "");
        }

        /// <summary>A bit as T-SQL converts it from text: 'true' or 'false'.</summary>
        public static string Bool(bool value)
        {
            // SQL Server converts the text 'true' to bit 1 and 'false' to 0.
            return value ? "'true'" : "'false'";
        }
    }
}
