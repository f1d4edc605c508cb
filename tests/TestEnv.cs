/*
 * Gives each test a temporary directory with its own copy of the bundled store.json, an added
 * empty app ak-two and any caller edits, served by an in-process server. It also builds a SQLite
 * database from setup.sql, points the platform URL at that server and adds shop S2 for ak-two.
 * DbHelper.ConnectionString is static, which is why the assembly turns off test parallelization.
 * Dispose stops the server and deletes the directory.
 */
using System;
using System.Data;
using System.IO;
using Newtonsoft.Json.Linq;
using Torvoza.Common.Dal;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torvoza.Kingshop.Api.AiKuCun.Tests
{
    /// <summary>
    /// 每个测试一个临时 SQLite 库（示例店铺 S1，另有空应用 ak-two 的店铺 S2）和一个进程内的爱库存替身（示例存储的副本）
    /// </summary>
    public sealed class TestEnv : IDisposable
    {
        /// <summary>
        /// The GUID makes the directory unique for each instance, so leftovers from a failed delete
        /// cannot clash with later tests.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "aikucun-test-" + Guid.NewGuid().ToString("N"));
        private readonly global::AiKuCunServer.AiKuCunServer _server;

        public string StorePath { get; }

        public TestEnv(Action<JObject> editStore = null)
        {
            Directory.CreateDirectory(_dir);
            StorePath = Path.Combine(_dir, "store.json");
            var store = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "store.json")));
            store["apps"]["ak-two"] = new JObject { ["secret"] = "two-secret", ["skus"] = new JArray(), ["orders"] = new JArray(), ["activities"] = new JArray(), ["netSites"] = new JArray() };
            // Edits are applied before the file is written and the server starts, so the server
            // only ever sees the edited store.
            editStore?.Invoke(store);
            File.WriteAllText(StorePath, store.ToString());
            _server = global::AiKuCunServer.AiKuCunServer.Start(0, StorePath);
            // Pooling=False keeps no pooled connection holding the database file when Dispose
            // deletes the directory.
            DbHelper.ConnectionString = "Data Source=" + Path.Combine(_dir, "kingshop.db") + ";Pooling=False";
            Exec(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "setup.sql")));
            Exec("UPDATE KS2_Platform SET ApiUrl = @p0", _server.Url.TrimEnd('/'));
            Exec("INSERT INTO KS2_Customer (KSCustomer_ID, PlatformID, AppKey, AppSecret, SellerNo, SendPerson) VALUES ('S2', 30, 'ak-two', 'two-secret', 'seller-s2', '李雷')");
        }

        public JObject App => AppOf("ak-demo");

        /// <summary>
        /// Re-reads the file on each call, so results reflect whatever the server has written.
        /// </summary>
        public JObject AppOf(string appid) => (JObject)JObject.Parse(File.ReadAllText(StorePath))["apps"][appid];

        public DataTable Sql(string sql, params object[] args) => DbHelper.Query(sql, args);

        public void Exec(string sql, params object[] args) => DbHelper.Execute(sql, args);

        /// <summary>
        /// Builds a one-column table, one row per value, in the shape the plugin methods take as a
        /// filter.
        /// </summary>
        public static DataTable Table(string column, params string[] values)
        {
            var dt = new DataTable();
            dt.Columns.Add(column);
            foreach (string value in values)
            {
                dt.Rows.Add(value);
            }
            return dt;
        }

        public void Dispose()
        {
            _server.Stop();
            // An IOException from a still-locked file is swallowed so that cleanup cannot fail the
            // test.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }
    }
}
