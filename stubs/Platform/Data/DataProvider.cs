/*
 * Stand-in of the host platform's SQL data provider, written for this repo (not the real
 * platform): runs the SQL it is given over a SqlConnection opened from the host's connection
 * string (ConnectionStrings__Jalnotec).
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using Jalnotec.Core.Interfaces.Data;
using Jalnotec.Core.Interfaces.Providers;

namespace Jalnotec.Data
{
    /// <summary>Runs raw SQL against the database named by the connection string setting.</summary>
    public class DataProvider : IDataProvider
    {
        /// <inheritdoc />
        public void SqlExecuteNonQuery(string query, IEnumerable<IDbDataParameter> parameters, int timeout, bool useTransaction)
        {
            using var connection = Open();
            using var transaction = useTransaction ? connection.BeginTransaction() : null;
            using var command = CreateCommand(connection, query, parameters, timeout);
            command.Transaction = transaction;
            command.ExecuteNonQuery();
            transaction?.Commit();
        }

        /// <inheritdoc />
        public T SqlExecuteScalar<T>(string query, IEnumerable<IDbDataParameter> parameters, int timeout)
        {
            using var connection = Open();
            using var command = CreateCommand(connection, query, parameters, timeout);
            var result = command.ExecuteScalar();
            if (result == null || result is DBNull)
            {
                return default;
            }

            return result is T value ? value : (T)Convert.ChangeType(result, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
        }

        private static SqlConnection Open()
        {
            var connection = new SqlConnection(ConnectionStringProvider.Current.ConnectionString
                ?? throw new InvalidOperationException($"Setting {ConnectionStringProvider.Key} is not set."));
            connection.Open();
            return connection;
        }

        /// <summary>Builds the command with clones of the parameters, which stay the caller's.</summary>
        private static SqlCommand CreateCommand(SqlConnection connection, string query, IEnumerable<IDbDataParameter> parameters, int timeout)
        {
            var command = new SqlCommand(query, connection) { CommandTimeout = timeout };
            foreach (var parameter in parameters ?? Array.Empty<IDbDataParameter>())
            {
                command.Parameters.Add(((ICloneable)parameter).Clone());
            }

            return command;
        }
    }
}
