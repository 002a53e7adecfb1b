using System;
using System.Data;
using System.IO;
using Xunit;

namespace gdwzcx.Tests
{
    /// <summary>
    /// dbClient 的三项功能，每个测试用一个由 src/ip_number.sql 新建的数据库文件
    /// </summary>
    public class DbClientTests
    {
        const string SelectAll = "select * from ip_number order by ip";

        /// <summary>
        /// 新建数据库文件，通过 executeSQL 执行 ip_number.sql，并存入两行
        /// </summary>
        static dbClient NewDatabase()
        {
            string file = Path.Combine(Path.GetTempPath(), "gdwzcx-" + Guid.NewGuid().ToString("N") + ".db");
            dbClient client = new dbClient("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + file);
            client.executeSQL(File.ReadAllText(Path.Combine(UpdaterTests.SrcDir, "ip_number.sql")));
            DataTable table = client.getSQLTable(SelectAll, "ip_number");
            // Values are given by position, so they must follow the table's column order: ip
            // first, then number.
            table.Rows.Add("10.0.0.1", 1);
            table.Rows.Add("10.0.0.2", 2);
            client.updateTableToDB(table);
            return client;
        }

        [Fact]
        public void UpdateTableToDBSavesNewEditedAndDeletedRows()
        {
            dbClient client = NewDatabase();
            DataTable table = client.getSQLTable(SelectAll, "ip_number");
            Assert.Equal(2, table.Rows.Count);
            Assert.Equal("10.0.0.2", table.Rows[1]["ip"]);
            // Compared as long through Convert.ToInt64, so the check doesn't depend on which
            // integer type the column is read back as.
            Assert.Equal(2L, Convert.ToInt64(table.Rows[1]["number"]));

            table.Rows[0]["number"] = 5;
            table.Rows[1].Delete();
            // One call must save both the edit of row 0 and the deletion of row 1.
            client.updateTableToDB(table);

            table = client.getSQLTable(SelectAll, "ip_number");
            Assert.Single(table.Rows);
            Assert.Equal("10.0.0.1", table.Rows[0]["ip"]);
            Assert.Equal(5L, Convert.ToInt64(table.Rows[0]["number"]));
        }

        [Fact]
        public void ExecuteSQLReturnsChangedRowCount()
        {
            dbClient client = NewDatabase();

            // Both rows match the update, so 2 is expected; numbers 1 and 2 become 2 and 3.
            Assert.Equal(2, client.executeSQL("update ip_number set number = number + 1"));

            DataTable table = client.getSQLTable(SelectAll, "ip_number");
            Assert.Equal(2L, Convert.ToInt64(table.Rows[0]["number"]));
            Assert.Equal(3L, Convert.ToInt64(table.Rows[1]["number"]));
        }

        [Fact]
        public void FailedStatementRaisesOleDbExceptionAndChangesNothing()
        {
            dbClient client = NewDatabase();

            //两行改成同一个主键，违反唯一约束
            Exception error = Record.Exception(() => client.executeSQL("update ip_number set ip = (select min(ip) from ip_number)"));

            Assert.Equal("System.Data.OleDb.OleDbException", error.GetType().FullName);
            DataTable table = client.getSQLTable(SelectAll, "ip_number");
            Assert.Equal("10.0.0.1", table.Rows[0]["ip"]);
            Assert.Equal("10.0.0.2", table.Rows[1]["ip"]);
        }
    }
}
