// System.Data.OleDb 的替身（stand-in）：Mono 没有实现 OleDb，这里只给出 dbClient 用到的类型和成员，
// 工作交给 SQLite（Mono.Data.Sqlite）。连接字符串中的 Data Source 是 SQLite 数据库文件，Provider 被忽略；
// SQLite 的每个错误都以 OleDbException 抛出。只在非 Windows 上编译（见 src/gdwzcx.csproj）。
using System;
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    /// <summary>
    /// 数据库连接，包装 SqliteConnection
    /// </summary>
    public class OleDbConnection
    {
        internal SqliteConnection connection;

        /// <summary>
        /// A connection string without a Provider keyword is accepted here, whereas the real
        /// OleDbConnection throws ArgumentException because no OLE DB provider is named.
        /// </summary>
        public OleDbConnection(string connectionString)
        {
            connection = new SqliteConnection(SqliteConnectionString(connectionString));
        }

        public ConnectionState State
        {
            get
            {
                return connection.State;
            }
        }

        public void Open()
        {
            OleDbException.Run(connection.Open);
        }

        public void Close()
        {
            connection.Close();
        }

        public OleDbTransaction BeginTransaction()
        {
            return new OleDbTransaction(OleDbException.Run(connection.BeginTransaction));
        }

        /// <summary>
        /// 取出 OLE DB 连接字符串中的 Data Source，作为 SQLite 的连接字符串
        /// </summary>
        internal static string SqliteConnectionString(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            SqliteConnectionStringBuilder sqlite = new SqliteConnectionStringBuilder();
            sqlite.DataSource = (string)builder["Data Source"];
            return sqlite.ConnectionString;
        }
    }

    /// <summary>
    /// 事务，包装 SqliteTransaction
    /// </summary>
    public class OleDbTransaction
    {
        internal SqliteTransaction transaction;

        internal OleDbTransaction(SqliteTransaction transaction)
        {
            this.transaction = transaction;
        }

        public void Commit()
        {
            OleDbException.Run(transaction.Commit);
        }

        public void Rollback()
        {
            OleDbException.Run(transaction.Rollback);
        }
    }

    /// <summary>
    /// 命令，执行时交给 SqliteCommand
    /// </summary>
    public class OleDbCommand
    {
        public OleDbConnection Connection { get; set; }

        public string CommandText { get; set; }

        public OleDbTransaction Transaction { get; set; }

        /// <summary>
        /// The real OleDbCommand throws InvalidOperationException when Connection is unset, or when
        /// its connection has a pending transaction that Transaction does not give; here an unset
        /// Connection gives NullReferenceException, and the pending-transaction check is not made.
        /// </summary>
        public int ExecuteNonQuery()
        {
            SqliteCommand command = new SqliteCommand(CommandText, Connection.connection, Transaction == null ? null : Transaction.transaction);
            return OleDbException.Run(command.ExecuteNonQuery);
        }
    }

    /// <summary>
    /// 数据适配器，包装 SqliteDataAdapter
    /// </summary>
    public class OleDbDataAdapter
    {
        internal SqliteDataAdapter adapter;

        public OleDbDataAdapter(string selectCommandText, string selectConnectionString)
        {
            adapter = new SqliteDataAdapter(selectCommandText, OleDbConnection.SqliteConnectionString(selectConnectionString));
        }

        public int Fill(DataTable dataTable)
        {
            return OleDbException.Run(delegate { return adapter.Fill(dataTable); });
        }

        public int Update(DataTable dataTable)
        {
            return OleDbException.Run(delegate { return adapter.Update(dataTable); });
        }
    }

    /// <summary>
    /// 为适配器生成插入、更新、删除命令，交给 SqliteCommandBuilder
    /// </summary>
    public class OleDbCommandBuilder
    {
        internal SqliteCommandBuilder builder;

        public OleDbCommandBuilder(OleDbDataAdapter adapter)
        {
            builder = new SqliteCommandBuilder(adapter.adapter);
        }
    }

    /// <summary>
    /// 数据库错误，由 SqliteException 转来
    /// </summary>
    public class OleDbException : DbException
    {
        internal OleDbException(SqliteException inner) : base(inner.Message, inner)
        {
        }

        /// <summary>
        /// 执行一个 SQLite 操作，把它的错误转为 OleDbException
        /// </summary>
        internal static T Run<T>(Func<T> work)
        {
            try
            {
                return work();
            }
            catch (SqliteException e)
            {
                throw new OleDbException(e);
            }
        }

        internal static void Run(Action work)
        {
            Run(delegate { work(); return 0; });
        }
    }
}
