/*
 * Supplies every data-access class with SQLite connections and commands. Open resolves the
 * connection string, opens a connection and, once per connection string in the process, runs the
 * embedded schema.sql if the database has no tables. CreateCommand rewrites a leading SELECT TOP n
 * into LIMIT n and binds positional arguments as @p0, @p1 and so on, turning bools into 1 or 0 and
 * null into DBNull. Query, Execute and InTransaction each open their own connection and dispose it
 * when done; InTransaction gives the caller an executor bound to one transaction.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 数据库帮助类（SQLite）：打开连接，新库执行 schema.sql，带参数执行语句
    /// </summary>
    public static class DbHelper
    {
        /// <summary>
        /// Serializes the schema check so two threads opening the first connection at once cannot
        /// both run schema.sql.
        /// </summary>
        private static readonly object _schemaLock = new object();
        private static string _connectionString;
        /// <summary>
        /// The connection string whose schema has been checked; setting ConnectionString to a
        /// different value makes the next Open check again.
        /// </summary>
        private static string _preparedFor;

        /// <summary>
        /// 连接字符串，默认取配置文件 connectionStrings 中的 Kingshop
        /// </summary>
        public static string ConnectionString
        {
            // Read from configuration on first use and cached; if the Kingshop entry is missing
            // this stays null and Open throws.
            get { return _connectionString ?? (_connectionString = ConfigurationManager.ConnectionStrings["Kingshop"]?.ConnectionString); }
            set { _connectionString = value; }
        }

        public static SqliteConnection Open()
        {
            string connectionString = ConnectionString;
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new Exception("配置文件中未设置数据库连接字符串 Kingshop");
            }
            var conn = new SqliteConnection(connectionString);
            conn.Open();
            lock (_schemaLock)
            {
                if (_preparedFor != connectionString)
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table'";
                        // Only a database with zero tables gets schema.sql; a database with any
                        // table is left unchanged.
                        if (Convert.ToInt64(cmd.ExecuteScalar()) == 0)
                        {
                            using (var stream = typeof(DbHelper).Assembly.GetManifestResourceStream("schema.sql"))
                            using (var reader = new StreamReader(stream))
                            {
                                cmd.CommandText = reader.ReadToEnd();
                            }
                            cmd.ExecuteNonQuery();
                        }
                    }
                    // Set whether or not the script ran, so later opens skip the sqlite_master
                    // query.
                    _preparedFor = connectionString;
                }
            }
            return conn;
        }

        private static SqliteCommand CreateCommand(SqliteConnection conn, string sql, object[] args)
        {
            var cmd = conn.CreateCommand();
            //SELECT TOP n 转为 SQLite 的 LIMIT n
            Match top = Regex.Match(sql, @"^\s*SELECT\s+TOP\s+(\d+)\s", RegexOptions.IgnoreCase);
            // Example: "SELECT TOP 5 * FROM T ORDER BY Id" becomes "SELECT * FROM T ORDER BY Id
            // LIMIT 5"; TOP is only recognised at the very start of the statement.
            if (top.Success)
            {
                sql = "SELECT " + sql.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
            }
            cmd.CommandText = sql;
            for (int i = 0; args != null && i < args.Length; i++)
            {
                // True and false are stored as 1 and 0, so SQL tests such as "@p2 = 1" compare
                // against integers.
                object value = args[i] is bool b ? (b ? 1 : 0) : args[i];
                // A null argument is still bound, as DBNull, so the @p index of each later
                // argument stays equal to its array index.
                cmd.Parameters.AddWithValue("@p" + i, value ?? DBNull.Value);
            }
            return cmd;
        }

        /// <summary>
        /// 查询，参数依次为 @p0、@p1 ...
        /// </summary>
        public static DataTable Query(string sql, params object[] args)
        {
            using (var conn = Open())
            using (var cmd = CreateCommand(conn, sql, args))
            using (var reader = cmd.ExecuteReader())
            {
                // Rows are buffered before the table is built because each column type is chosen
                // from the values actually read.
                var rows = new List<object[]>();
                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    rows.Add(values);
                }
                var dt = new DataTable();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    // A column gets the single runtime type of its non-null values; with no
                    // non-null values, including zero rows, it is string; with mixed types, for
                    // example long and string, it is object.
                    var types = rows.Select(r => r[i]).Where(v => !(v is DBNull)).Select(v => v.GetType()).Distinct().ToList();
                    dt.Columns.Add(reader.GetName(i), types.Count == 1 ? types[0] : types.Count == 0 ? typeof(string) : typeof(object));
                }
                foreach (var values in rows)
                {
                    dt.Rows.Add(values);
                }
                return dt;
            }
        }

        /// <summary>
        /// 执行语句，返回影响行数
        /// </summary>
        public static int Execute(string sql, params object[] args)
        {
            using (var conn = Open())
            using (var cmd = CreateCommand(conn, sql, args))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// 在一个事务中依次执行
        /// </summary>
        public static void InTransaction(Action<Func<string, object[], int>> work)
        {
            using (var conn = Open())
            using (var tran = conn.BeginTransaction())
            {
                // Every statement the callback runs through this delegate uses the same connection
                // and transaction.
                work((sql, args) =>
                {
                    using (var cmd = CreateCommand(conn, sql, args))
                    {
                        cmd.Transaction = tran;
                        return cmd.ExecuteNonQuery();
                    }
                });
                // Reached only if the callback returns normally; when it throws, the transaction
                // is disposed uncommitted and rolled back.
                tran.Commit();
            }
        }
    }
}
