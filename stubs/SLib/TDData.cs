// Stand-in for SLib.TDData.Core / SLib.TDData.MSSQL (the company's data access library, not served
// by any registry). It does the same work on MariaDB through MySqlConnector: stored procedures
// with IN and OUT parameters, transactions, readers and column-to-property lists.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySqlConnector;
using SLib.Logger;
using SLib.TDData.Core;

namespace SLib.TDData.Core
{
    public enum DBType { String, Int32, Int64, DateTime, Boolean, Decimal }

    public interface IDBSettings
    {
        string DatabaseProvider { get; }
        string DatabaseHost { get; }
        int DatabasePort { get; }
        string DatabaseID { get; }
        string DatabaseName { get; }
        string DatabaseUser { get; }
        string DatabasePassword { get; }
        string DBRole { get; }
        bool HandledExceptions { get; }
        bool Pooling { get; }
        int MinPoolSize { get; }
        int MaxPoolSize { get; }
        int IncrPoolSize { get; }
        int DecrPoolSize { get; }
        int CommandTimeout { get; }
        int ConnectionLifetime { get; }
        int ConnectionTimeout { get; }
    }

    public interface ITDTransaction : IDisposable
    {
        void Commit();
        void Rollback();
    }

    public interface ITDCommand : IDisposable
    {
        string CommandText { get; }
        string DBObjectName { get; }
        IList<TDDataParameter> Parameters { get; }
        void Prepare();
        object ExecuteScalar();
        IDataReader ExecuteReader();
        int ExecuteNonQuery();
    }

    public class TDDataParameter : IDbDataParameter
    {
        public DbType DbType { get; set; }
        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public bool IsNullable => true;
        public string ParameterName { get; set; }
        public string SourceColumn { get; set; }
        public DataRowVersion SourceVersion { get; set; }
        public object Value { get; set; }
        public byte Precision { get; set; }
        public byte Scale { get; set; }
        public int Size { get; set; }
    }

    public class TDTransaction : ITDTransaction
    {
        private bool m_Done;

        public TDTransaction(string connectionString)
        {
            Connection = new MySqlConnection(connectionString);
            Connection.Open();
            Transaction = Connection.BeginTransaction();
        }

        public MySqlConnection Connection { get; }
        public MySqlTransaction Transaction { get; }

        public void Commit() => Finish(true);
        public void Rollback() => Finish(false);
        public void Dispose() => Finish(false);

        private void Finish(bool commit)
        {
            if (m_Done)
                return;
            m_Done = true;
            try
            {
                if (commit) Transaction.Commit(); else Transaction.Rollback();
            }
            finally
            {
                Connection.Dispose();
            }
        }
    }

    public class TDCommand : ITDCommand
    {
        private readonly string m_ConnectionString;
        private readonly MySqlConnection m_Connection;
        private readonly MySqlTransaction m_Transaction;
        private readonly int m_Timeout;
        private MySqlCommand m_Command;

        public TDCommand(string connectionString, int timeout, string commandText, string dbObjectName, MySqlConnection connection, MySqlTransaction transaction)
        {
            m_ConnectionString = connectionString;
            m_Timeout = timeout;
            CommandText = commandText;
            DBObjectName = dbObjectName;
            m_Connection = connection;
            m_Transaction = transaction;
        }

        public string CommandText { get; }
        public string DBObjectName { get; }
        public IList<TDDataParameter> Parameters { get; } = new List<TDDataParameter>();

        public void Prepare() { }

        public object ExecuteScalar() => Run(cmd => cmd.ExecuteScalar());
        public int ExecuteNonQuery() => Run(cmd => cmd.ExecuteNonQuery());
        public IDataReader ExecuteReader() => Run(cmd => cmd.ExecuteReader(m_Connection == null ? CommandBehavior.CloseConnection : CommandBehavior.Default), false);

        private T Run<T>(Func<MySqlCommand, T> execute, bool done = true)
        {
            var connection = m_Connection;
            if (connection == null)
            {
                connection = new MySqlConnection(m_ConnectionString);
                connection.Open();
            }
            m_Command = new MySqlCommand(string.IsNullOrWhiteSpace(CommandText) ? DBObjectName : CommandText, connection, m_Transaction)
            {
                CommandType = string.IsNullOrWhiteSpace(CommandText) ? CommandType.StoredProcedure : CommandType.Text,
                CommandTimeout = m_Timeout,
            };
            foreach (var par in Parameters)
            {
                m_Command.Parameters.Add(new MySqlParameter(par.ParameterName.TrimStart('@'), par.Value ?? DBNull.Value)
                {
                    Direction = par.Direction,
                    Size = par.Size,
                });
                if (par.DbType != DbType.Object)
                    m_Command.Parameters[m_Command.Parameters.Count - 1].DbType = par.DbType;
            }
            try
            {
                var result = execute(m_Command);
                if (done)
                {
                    foreach (var par in Parameters.Where(p => p.Direction != ParameterDirection.Input))
                        par.Value = m_Command.Parameters[par.ParameterName.TrimStart('@')].Value;
                }
                return result;
            }
            finally
            {
                if (done && m_Connection == null)
                    connection.Dispose();
            }
        }

        public void Dispose() => m_Command?.Dispose();
    }

    public class TDDataProvider
    {
        private readonly string m_ConnectionString;
        private readonly int m_Timeout;

        public TDDataProvider(string connectionString, int timeout)
        {
            m_ConnectionString = connectionString;
            m_Timeout = timeout;
        }

        public ITDTransaction BeginTransaction() => new TDTransaction(m_ConnectionString);

        public ITDCommand CreateCommand(string cmdText) => new TDCommand(m_ConnectionString, m_Timeout, cmdText, null, null, null);

        public ITDCommand CreateCommand(string cmdText, ITDTransaction transaction)
        {
            var tx = (TDTransaction)transaction;
            return new TDCommand(m_ConnectionString, m_Timeout, cmdText, null, tx.Connection, tx.Transaction);
        }

        public ITDCommand CreateCommand(string dbObjectName, string dbOutputFields) => new TDCommand(m_ConnectionString, m_Timeout, null, dbObjectName, null, null);

        public ITDCommand CreateCommand(string dbObjectName, string dbOutputFields, IDbConnection connection) => CreateCommand(dbObjectName, dbOutputFields, connection, null);

        public ITDCommand CreateCommand(string dbObjectName, string dbOutputFields, IDbConnection connection, IDbTransaction transaction)
            => new TDCommand(m_ConnectionString, m_Timeout, null, dbObjectName, (MySqlConnection)connection, (MySqlTransaction)transaction);

        public ITDCommand CreateCommand(string dbObjectName, string dbOutputFields, ITDTransaction transaction)
        {
            var tx = (TDTransaction)transaction;
            return new TDCommand(m_ConnectionString, m_Timeout, null, dbObjectName, tx.Connection, tx.Transaction);
        }
    }

    public class TDDBCore
    {
        public enum TDDBCoreStatusEnum { NotConnected, Connected, Error }

        private static readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(typeof(TDDBCore));

        public TDDBCore(string provider)
        {
            Provider = provider;
        }

        public string Provider { get; }
        public string DBUser { get; set; }
        public string DBPassword { get; set; }
        public string DBHost { get; set; }
        public string DBId { get; set; }
        public string DBName { get; set; }
        public int DBPort { get; set; }
        public string DBRole { get; set; }
        public bool HandledExceptions { get; set; }
        public bool Pooling { get; set; }
        public int MinPoolSize { get; set; }
        public int MaxPoolSize { get; set; }
        public int IncrPoolSize { get; set; }
        public int DecrPoolSize { get; set; }
        public int CommandTimeout { get; set; }
        public int ConnectionLifetime { get; set; }
        public int ConnectionTimeout { get; set; }

        public TDDBCoreStatusEnum Status { get; protected set; }
        public TDDataProvider DataProvider { get; private set; }

        public void InitConnection()
        {
            var builder = new MySqlConnectionStringBuilder
            {
                Server = DBHost,
                Port = (uint)(DBPort > 0 ? DBPort : 3306),
                Database = DBName,
                UserID = DBUser,
                Password = DBPassword,
                Pooling = Pooling,
                MinimumPoolSize = (uint)MinPoolSize,
                MaximumPoolSize = (uint)(MaxPoolSize > 0 ? MaxPoolSize : 100),
                ConnectionLifeTime = (uint)ConnectionLifetime,
                ConnectionTimeout = (uint)(ConnectionTimeout > 0 ? ConnectionTimeout : 15),
                AllowUserVariables = true,
            };
            DataProvider = new TDDataProvider(builder.ConnectionString, CommandTimeout);
            try
            {
                using (var connection = new MySqlConnection(builder.ConnectionString))
                    connection.Open();
                Status = TDDBCoreStatusEnum.Connected;
                m_Log.InfoFormat("Connected to database {0} on {1}:{2}", DBName, DBHost, builder.Port);
            }
            catch (Exception ex)
            {
                Status = TDDBCoreStatusEnum.Error;
                m_Log.Error(string.Format("Could not connect to database {0} on {1}:{2}: {3}", DBName, DBHost, builder.Port, ex.Message));
            }
        }

        public static IDbDataParameter AddParameter(ITDCommand cmd, string name, DBType type, ParameterDirection direction = ParameterDirection.Input)
            => AddParameter(cmd, name, type, 0, direction);

        public static IDbDataParameter AddParameter(ITDCommand cmd, string name, DBType type, int size, ParameterDirection direction = ParameterDirection.Input)
        {
            var par = new TDDataParameter { ParameterName = name, DbType = ToDbType(type), Direction = direction, Size = size };
            cmd.Parameters.Add(par);
            return par;
        }

        public static IDbDataParameter AddParameterWithValue(ITDCommand cmd, string name, DBType type, object value)
        {
            var par = AddParameter(cmd, name, type);
            par.Value = value;
            return par;
        }

        public static IDbDataParameter AddParameterWithValue(ITDCommand cmd, string name, object value)
        {
            var par = new TDDataParameter { ParameterName = name, DbType = DbType.Object, Value = value };
            cmd.Parameters.Add(par);
            return par;
        }

        private static DbType ToDbType(DBType type)
        {
            switch (type)
            {
                case DBType.Int32: return DbType.Int32;
                case DBType.Int64: return DbType.Int64;
                case DBType.DateTime: return DbType.DateTime;
                case DBType.Boolean: return DbType.Boolean;
                case DBType.Decimal: return DbType.Decimal;
                default: return DbType.String;
            }
        }

        public static void ExecuteTDCommand(ITDCommand cmd, Action<ITDCommand> action)
        {
            using (cmd)
                action(cmd);
        }

        public static List<T> DbGetList<T>(ITDCommand cmd) where T : new()
        {
            var result = new List<T>();
            using (var reader = cmd.ExecuteReader())
            {
                var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
                var properties = typeof(T).GetProperties().Where(p => p.CanWrite && columns.Contains(p.Name, StringComparer.OrdinalIgnoreCase)).ToList();
                while (reader.Read())
                {
                    var item = new T();
                    foreach (var property in properties)
                    {
                        var value = reader[property.Name];
                        if (value == null || value == DBNull.Value)
                            continue;
                        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                        property.SetValue(item, type.IsEnum ? Enum.ToObject(type, value) : Convert.ChangeType(value, type));
                    }
                    result.Add(item);
                }
            }
            return result;
        }

        private static object DBGet(IDataReader reader, string name)
        {
            var value = reader[name];
            return value == DBNull.Value ? null : value;
        }

        public static string DBGetString(IDataReader reader, string name) => DBGet(reader, name)?.ToString();
        public static long DBGetInt64(IDataReader reader, string name, long defaultValue) => DBGetInt64N(reader, name) ?? defaultValue;
        public static long? DBGetInt64N(IDataReader reader, string name)
        {
            var value = DBGet(reader, name);
            return value == null ? (long?)null : Convert.ToInt64(value);
        }
        public static DateTime DBGetDateTime(IDataReader reader, string name, DateTime defaultValue)
        {
            var value = DBGet(reader, name);
            return value == null ? defaultValue : Convert.ToDateTime(value);
        }
    }
}

namespace SLib.TDData.MSSQL
{
    public static class DBManager
    {
        public static void LogCommandError(string method, Exception ex, ITDCommand cmd, ILogWrapper log)
        {
            var parameters = cmd == null ? string.Empty : string.Join(", ", cmd.Parameters.Select(p => p.ParameterName + "=" + (p.Value ?? "null")));
            log.Error(string.Format("{0} failed: {1} [{2} {3}]", method, ex.Message, cmd?.DBObjectName ?? cmd?.CommandText, parameters), ex);
        }
    }
}
