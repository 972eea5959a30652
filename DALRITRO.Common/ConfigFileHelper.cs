using System;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;

namespace DALRITRO.Common
{
    public static class ConfigFileHelper
    {
        /// <summary>
        /// Connection strings are stored with their password protected for this machine (data
        /// protection, machine scope, base64). Returns the builder with the plain password.
        /// </summary>
        public static SqlConnectionStringBuilder DecryptConnectionString(SqlConnectionStringBuilder connectionString)
        {
            if (!string.IsNullOrEmpty(connectionString.Password))
            {
                byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(connectionString.Password), null, DataProtectionScope.LocalMachine);
                connectionString.Password = Encoding.UTF8.GetString(plain);
            }
            return connectionString;
        }

        /// <summary>
        /// True for a database attached from a file (AttachDBFilename), such as one in App_Data.
        /// </summary>
        public static bool IsEmbeddedDatabase(this SqlConnectionStringBuilder connectionString)
        {
            return !string.IsNullOrEmpty(connectionString.AttachDBFilename);
        }
    }

    public static class ConnectionStringHelper
    {
        /// <summary>
        /// A copy of the connection string that is safe to log: the password is hidden.
        /// </summary>
        public static SqlConnectionStringBuilder LoggableConnectionString(SqlConnectionStringBuilder connectionString)
        {
            SqlConnectionStringBuilder loggable = new SqlConnectionStringBuilder(connectionString.ConnectionString);
            if (!string.IsNullOrEmpty(loggable.Password))
            {
                loggable.Password = "[hidden]";
            }
            return loggable;
        }
    }

    public static class SqlHelper
    {
        /// <summary>
        /// Opens a connection and runs the command; closing the returned reader closes the
        /// connection.
        /// </summary>
        public static SqlDataReader ExecuteReader(string connectionString, System.Data.CommandType commandType, string commandText, params SqlParameter[] parameters)
        {
            SqlConnection connection = new SqlConnection(connectionString);
            try
            {
                connection.Open();
                using (SqlCommand command = new SqlCommand(commandText, connection))
                {
                    command.CommandType = commandType;
                    command.Parameters.AddRange(parameters);
                    return command.ExecuteReader(System.Data.CommandBehavior.CloseConnection);
                }
            }
            catch
            {
                connection.Close();
                throw;
            }
        }
    }

    public static class Hash
    {
        public static bool BCryptVerify(string password, string hash)
        {
            return BCrypt.Net.BCrypt.Verify(password, hash);
        }
    }
}
