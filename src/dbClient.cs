/*
 * Wraps OleDb access around one stored connection string: a query fills a DataTable, a command
 * runs inside a transaction, and changed rows are written back to the ip_number table. Each call
 * builds its own connection from the string, so an instance keeps no open connection between
 * calls; the parameterless constructor leaves the string null, so only instances built with a
 * string can reach a database.
 */
using System;
using System.Data;
using System.Data.OleDb;    //加入ADO.NET命名空间


namespace gdwzcx
{
    class dbClient
    {
        /// <summary>
        /// 引入变量connectionString
        /// </summary>
        private string connectionString;
        /// <summary>
        /// 无参数构造功能
        /// </summary>
        public dbClient()
        {
        }
        /// <summary>
        /// 含参数构造功能
        /// </summary>
        /// <param name="strCon">字符串格式的连接字符串</param>
        public dbClient(string strCon)
        {
            connectionString = strCon;
        }

        /// <summary>
        /// 数据库连接功能
        /// </summary>
        /// <returns></returns>
        public OleDbConnection createConnection()
        {
            OleDbConnection cnn = new OleDbConnection(connectionString);
            return cnn;

        }

        /// <summary>
        /// 连接数据库其中的表，从数据库中获取创建带有数据的表
        /// </summary>
        /// <param name="selectSQL"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public DataTable getSQLTable(string selectSQL, string tableName)
        {
            DataTable datatable = new DataTable(tableName);
            OleDbConnection cnn = createConnection();
            try
            {
                //初始化或创建类OleDbDataAdapter的新实例
                OleDbDataAdapter oda = new OleDbDataAdapter(selectSQL, connectionString);
                // Fill opens and closes the adapter's own connection built from connectionString;
                // tableName only names the returned DataTable.
                oda.Fill(datatable); //添加或刷新类OleDbDataAdapter实例中的行来匹配
                //在数据源中的对象，使用DataTable
            }
            catch (OleDbException geterr)
            {
                throw geterr;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (cnn.State != ConnectionState.Closed)
                    cnn.Close();
            }
            return datatable;
        }

        /// <summary>
        /// 用来执行无返回值的SQL脚本
        /// 自带事务处理
        /// </summary>
        /// <param name="cmdText"></param>
        /// <returns></returns>
        public int executeSQL(string cmdText)
        {
            int i = -1;
            OleDbConnection cnn = createConnection();
            // The connection is opened before the try, so a failure in Open or BeginTransaction
            // propagates without reaching the finally block.
            cnn.Open();
            OleDbTransaction trans = cnn.BeginTransaction();
            try
            {
                OleDbCommand cmd = new OleDbCommand();
                cmd.Connection = cnn;
                cmd.CommandText = cmdText;
                cmd.Transaction = trans;             //使用事务处理  
                // Gives the number of rows affected for INSERT, UPDATE and DELETE and -1 for other
                // statements, and this is what executeSQL returns after the commit.
                i = cmd.ExecuteNonQuery();    //执行嵌入语句返回成功插入的行
                trans.Commit();

            }
            catch (OleDbException operr)
            {
                // Only an OleDbException rolls the transaction back explicitly before being
                // rethrown.
                trans.Rollback();
                throw operr;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                cnn.Close();
            }
            return i;
        }

        
        /// <summary>
        /// 将提交到表中的数据提交到数据库中
        /// </summary>
        /// <param name="sTable">已经提交了的表</param>
        /// <returns></returns>

        public int updateTableToDB(DataTable sTable)
        {
            // The target table is fixed to ip_number whatever sTable is named; the command builder
            // derives INSERT, UPDATE and DELETE commands from this SELECT, and it needs a primary
            // key on ip_number for updates and deletes.
            string selectSQL = "select *from ip_number";
            OleDbConnection cnn = createConnection();
            try
            {
                //初始化OleDbDataAdapter类的新实例，将修改的表存在指定的
                //SQLselect语句和指定的OleDbConnection连接信息中
                OleDbDataAdapter odda = new OleDbDataAdapter(selectSQL, connectionString);
                OleDbCommandBuilder builder = new OleDbCommandBuilder(odda);
                // Applies each row according to its RowState; 1 is returned whenever no exception
                // is thrown, not the count of rows written.
                odda.Update(sTable);    //更新数据库中数据，全部更新

            }
            catch (OleDbException operr)
            {
                throw operr;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (cnn.State != ConnectionState.Closed)
                    cnn.Close();
            }
            return 1;
        }


    }
}
