/*
 * Base classes for database diagnostics tests. SqlTestBase reads the server and database names
 * from appSettings when it is constructed. It then runs a caller's SQL over a
 * Windows-authenticated connection and asserts that the first column of the first row is zero.
 * Table checks build such a query from a table name and send it down the same path.
 */
using System.Configuration;
using System.Data.SqlClient;
using Microsoft.VisualStudio.TestTools.UnitTesting;

namespace Alnenex.Diagnostics.Core
{
    public class TestBase
    {
        public TestBase()
        {
        }
    }

    public class SqlTestBase : TestBase
    {
        public SqlTestBase()
        {
            // Each key is read once, at construction. A missing key yields null, which then
            // becomes part of the connection string built later.
            SqlServer = ConfigurationManager.AppSettings["SqlServer"];
            Database = ConfigurationManager.AppSettings["Database"];
            NotificationDatabase = ConfigurationManager.AppSettings["NotificationDatabase"];
        }

        protected string Database { get; private set; }

        protected string NotificationDatabase { get; private set; }

        protected string SqlServer { get; private set; }

        /// <summary>
        /// Always targets the Database setting; use the overload with a database argument to query
        /// NotificationDatabase instead.
        /// </summary>
        protected void CheckCustomSql(string sql, string message)
        {
            CheckCustomSql(Database, sql, message);
        }

        /// <summary>
        /// Every query must put an integer 0 in the first column of the first row to pass; any
        /// other value fails the assertion with message. The nested using blocks dispose the
        /// reader, then the command, then the connection.
        /// </summary>
        protected void CheckCustomSql(string database, string sql, string message)
        {
            using (var sqlConnection = new SqlConnection(GetConnectionString(database)))
            {
                sqlConnection.Open();
                using (var sqlCommand = new SqlCommand(sql, sqlConnection))
                {
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        reader.Read();
                        Assert.IsTrue(reader.GetInt32(0) == 0, message);
                    }
                }
            }
        }

        protected void CheckTableHasRecords(string tableName)
        {
            // The CASE turns existence into the zero-means-pass rule. A table with at least one
            // row gives 0 and passes; an empty table gives 1 and fails with the "is empty"
            // message.
            string sql = string.Format("SELECT CASE WHEN EXISTS(SELECT * FROM {0}) THEN 0 ELSE 1 END", tableName);
            string message = string.Format("Table {0} is empty", tableName);

            CheckCustomSql(sql, message);
        }

        private string GetConnectionString(string database)
        {
            // Integrated Security=SSPI authenticates as the Windows account running the tests, so
            // the configuration holds no user name or password.
            return $"Data Source={SqlServer};Initial Catalog={database};Integrated Security=SSPI;Application Name=Jalrivel Lighthouse";
        }
    }
}
