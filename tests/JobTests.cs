/*
 * Exercises the plugin's stock, goods, order, delivery and legacy activity calls end to end. Each
 * test runs against its own TestEnv, which pairs a temporary SQLite database with an in-process
 * platform server whose JSON store can be edited before it starts. Tests drive the plugin classes
 * through IStock, IGoods, BaseOrder, IDelivery or ApiClient. They then check both the local tables
 * and the server's store, which env.App reads back. Order and delivery tests call DownloadOrders
 * first so that KS2_RetailOrder holds the seed orders; switching KSCustomer_ID from S1 to S2 moves
 * the same instance onto the empty app ak-two, which exercises the missing-data paths.
 */
using System;
using System.Data;
using System.Linq;
using Newtonsoft.Json.Linq;
using Torvoza.Core;
using Torvoza.Kingshop.Api.Interface;
using Xunit;

namespace Torvoza.Kingshop.Api.AiKuCun.Tests
{
    /// <summary>
    /// 商品、库存、订单、发货与旧接口任务，经插件类调用替身
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Downloads shop S1's orders for 1 to 3 Dec 2026 into the local order tables; order and
        /// delivery tests use it as setup.
        /// </summary>
        private static void DownloadOrders()
        {
            BaseOrder order = new Order { KSCustomer_ID = "S1" };
            order.Download(new DateTime(2026, 12, 1), new DateTime(2026, 12, 3));
        }

        /// <summary>
        /// Reads the server's current stock for one skuId from a fresh read of the store; First
        /// throws if the sku is absent, which fails the test.
        /// </summary>
        private static int Stock(TestEnv env, string skuId)
        {
            return (int)env.App["skus"].First(s => (string)s["skuId"] == skuId)["stock"];
        }

        #region 库存

        [Fact]
        public void StockUpload_DownloadsRecentOrdersFirst_UploadsStockLessUnshipped_LogsEachSku()
        {
            // Moving the first seed order's creation time to an hour ago lets the order download
            // that the stock upload runs first pick it up, so its lines count as unshipped.
            using (var env = new TestEnv(store => store["apps"]["ak-demo"]["orders"][0]["createTime"] = DateTime.Now.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss")))
            {
                // Three barcodes the platform knows, plus B9999 with WebQuantity 4, which has no
                // platform sku, so its upload fails and its LastSyncQuantity stays empty.
                env.Exec("INSERT INTO KS2_OnlineGoods (KSCustomer_ID, WebBarcodeNum, BarCode, WebQuantity) VALUES ('S1', '1001', 'B1001', 1), ('S1', '1002', 'B1002', 1), ('S1', '1003', 'B1003', 1), ('S1', '9999', 'B9999', 4)");
                // A negative local quantity for B1003; the expected platform stock of 0 below
                // shows the uploaded value does not drop under zero.
                env.Exec("UPDATE KS2_Stock SET Quantity = -3 WHERE Barcode = 'B1003'");

                IStock stock = new Stock("S1");
                stock.UpLoadStock(null);

                // Platform stock after upload is the local quantity less the recent order's
                // unshipped lines, with 1003 held at 0 instead of going negative.
                Assert.Equal(new[] { 18, 8, 0 }, new[] { "1001", "1002", "1003" }.Select(id => Stock(env, id)));
                // One log row per barcode as Barcode:IsSuccess:FailMessage; the unknown sku logs
                // IsSuccess 0 with the platform's reason text.
                Assert.Equal(new[] { "B1001:1:同步库存成功!", "B1002:1:同步库存成功!", "B1003:1:同步库存成功!", "B9999:0:同步库存失败，原因：SKU不存在" },
                    env.Sql("SELECT Barcode || ':' || IsSuccess || ':' || FailMessage AS Line FROM KS2_StockLog ORDER BY Barcode").AsEnumerable().Select(r => r["Line"]));
                // On success WebQuantity and LastSyncQuantity both take the uploaded value; the
                // failed B9999 keeps WebQuantity 4 and an empty LastSyncQuantity.
                Assert.Equal(new[] { "18:18", "8:8", "0:0", "4:" },
                    env.Sql("SELECT WebQuantity || ':' || IFNULL(LastSyncQuantity, '') AS Line FROM KS2_OnlineGoods ORDER BY WebBarcodeNum").AsEnumerable().Select(r => r["Line"]));

                // A one-row Barcode table limits the upload to B1002, so exactly one log row is
                // added: 4 + 1 = 5.
                stock.UpLoadStock(TestEnv.Table("Barcode", "B1002"));
                Assert.Equal(5, env.Sql("SELECT * FROM KS2_StockLog").Rows.Count);
                // No progress entry may remain under a non-empty key in the shared
                // StockProgressDic once the uploads finish.
                Assert.DoesNotContain(Commons.CommonGlobal.StockProgressDic.Keys, k => k != "");

                // S2 is backed by app ak-two, which has no skus, so the same sku id fails for that
                // shop.
                env.Exec("INSERT INTO KS2_OnlineGoods (KSCustomer_ID, WebBarcodeNum, BarCode) VALUES ('S2', '1002', 'B1002')");
                // The same Stock instance acts for the other shop once KSCustomer_ID is changed.
                stock.KSCustomer_ID = "S2";
                stock.UpLoadStock(null);
                Assert.Equal("同步库存失败，原因：SKU不存在", env.Sql("SELECT FailMessage FROM KS2_StockLog WHERE KSCustomer_ID = 'S2'").Rows[0][0]);
            }
        }

        [Fact]
        public void StockUpload_SendsBatchesOfThirty()
        {
            // Adds 32 enabled skus, X0 to X31, all with platform stock 0, so the upload has more
            // rows than fit in one batch.
            using (var env = new TestEnv(store =>
            {
                var skus = (JArray)store["apps"]["ak-demo"]["skus"];
                for (int i = 0; i < 32; i++)
                {
                    skus.Add(new JObject { ["skuId"] = 5000 + i, ["barCode"] = "X" + i, ["enable"] = true, ["stock"] = 0, ["updateTime"] = "2026-11-01 00:00:00", ["skuProperties"] = new JArray() });
                }
            }))
            {
                for (int i = 0; i < 32; i++)
                {
                    // Each X sku gets local stock equal to its index i, so after the upload sku
                    // 5000 + i should hold i.
                    env.Exec("INSERT INTO KS2_OnlineGoods (KSCustomer_ID, WebBarcodeNum, BarCode) VALUES ('S1', @p0, @p1); INSERT INTO KS2_Stock VALUES (@p1, @p2)", 5000 + i, "X" + i, i);
                }

                new Stock("S1").UpLoadStock(null);

                Assert.Equal(Enumerable.Range(0, 32), Enumerable.Range(0, 32).Select(i => Stock(env, (5000 + i).ToString())));
                // 32 skus sent 30 per call give ceil(32 / 30) = 2 calls to aikucun.stocks.update
                // in the call log.
                Assert.Equal(2, env.Sql("SELECT * FROM KS2_ApiCallLog WHERE Method = 'aikucun.stocks.update'").Rows.Count);
            }
        }

        #endregion

        #region 商品

        [Fact]
        public void GoodsDownload_SavesPlatformSkusWithQuantities_FullDownloadDropsDelisted()
        {
            using (var env = new TestEnv())
            {
                // A local row the platform does not list; the full download with a null filter
                // removes it.
                env.Exec("INSERT INTO KS2_OnlineGoods (KSCustomer_ID, WebBarcodeNum, BarCode) VALUES ('S1', '9999', 'B9999')");

                IGoods goods = new Goods("S1");
                // A null filter requests a full download; Code 1 means goods were saved.
                Assert.Equal(1, goods.DownLoadGoods(null, null).Code);

                // Each row joins sku id, barcode, goods number, name, status, quantity, integer
                // price and properties; sku 1003 has no properties, so that field is empty.
                Assert.Equal(new[] { "1001|B1001|K100|纯棉T恤 白色 M|onsale|6|99|颜色:白色:白;尺码:M:M", "1002|B1002|K100|纯棉T恤 白色 L|onsale|3|99|颜色:白色:白;尺码:L:L", "1003|B1003|K200|帆布包|instock|0|59|" },
                    env.Sql("SELECT WebBarcodeNum || '|' || BarCode || '|' || WebGoods_No || '|' || WebGoods_Name || '|' || GoodsStatus || '|' || WebQuantity || '|' || CAST(Price AS INTEGER) || '|' || Properties AS Line FROM KS2_OnlineGoods ORDER BY WebBarcodeNum")
                        .AsEnumerable().Select(r => r["Line"]));

                goods.KSCustomer_ID = "S2";
                // The empty app behind S2 returns Code 0 and writes no rows for S2.
                Assert.Equal(0, goods.DownLoadGoods(null, null).Code);
                Assert.Empty(env.Sql("SELECT * FROM KS2_OnlineGoods WHERE KSCustomer_ID = 'S2'").Rows);
            }
        }

        [Fact]
        public void GoodsDownload_ByBarcode_KeepsOtherGoods_UnknownBarcodeDownloadsNothing()
        {
            using (var env = new TestEnv())
            {
                env.Exec("INSERT INTO KS2_OnlineGoods (KSCustomer_ID, WebBarcodeNum, BarCode) VALUES ('S1', '9999', 'B9999')");
                IGoods goods = new Goods("S1");

                // A barcode filter downloads only the matching sku and, unlike the full download,
                // keeps the local 9999 row.
                Assert.Equal(1, goods.DownLoadGoods(TestEnv.Table("BarCode", "B1002"), null).Code);
                Assert.Equal(new[] { "1002", "9999" }, env.Sql("SELECT WebBarcodeNum FROM KS2_OnlineGoods ORDER BY WebBarcodeNum").AsEnumerable().Select(r => r[0]));

                // An unmatched barcode returns Code 0, leaves both rows in place and logs
                // 未下载到任何商品信息 once.
                Assert.Equal(0, goods.DownLoadGoods(TestEnv.Table("BarCode", "NOPE"), null).Code);
                Assert.Equal(2, env.Sql("SELECT * FROM KS2_OnlineGoods").Rows.Count);
                Assert.Single(env.Sql("SELECT * FROM KS2_Log WHERE Content = '未下载到任何商品信息'").AsEnumerable());
            }
        }

        [Fact]
        public void GoodsRelateDownload_SavesRelateRows_EmptyPlatformSaysSo()
        {
            using (var env = new TestEnv())
            {
                // Stores one KS2_OnlineGoodsRelate row per platform sku, with the barcode saved as
                // SkuOuterID.
                Assert.Equal(1, new Goods("S1").DownLoadGoodsRelate(null).Code);
                Assert.Equal(new[] { "1001|B1001|6|颜色:白色:白;尺码:M:M", "1002|B1002|3|颜色:白色:白;尺码:L:L", "1003|B1003|0|" },
                    env.Sql("SELECT WebBarcodeNum || '|' || SkuOuterID || '|' || WebQuantity || '|' || SkuProperties AS Line FROM KS2_OnlineGoodsRelate ORDER BY WebBarcodeNum").AsEnumerable().Select(r => r["Line"]));
            }
            // With no skus on the platform the relate download returns Code -1 and a message,
            // whereas DownLoadGoods returns 0 for an empty result.
            using (var env = new TestEnv(store => store["apps"]["ak-demo"]["skus"] = new JArray()))
            {
                ApiResult result = new Goods("S1").DownLoadGoodsRelate(null);
                Assert.Equal(-1, result.Code);
                Assert.Equal("未下载到任何商品信息", result.Msg);
            }
        }

        #endregion

        #region 订单

        [Fact]
        public void OrderDownload_SavesEachOrderOnce_PlainEncryptedAndMotherOrders()
        {
            using (var env = new TestEnv())
            {
                DownloadOrders();

                // Rows are keyed by EOrderID; the mother order is stored as AD2001, while its
                // goods lines carry G2001 ids.
                var orders = env.Sql("SELECT * FROM KS2_RetailOrder ORDER BY EOrderID").AsEnumerable().ToDictionary(r => r["EOrderID"].ConvertToString());
                Assert.Equal(new[] { "1001001", "1001002", "AD2001" }, orders.Keys);
                // For the plain order, receiver fields are stored as given, with status id 2 and
                // activity A1 carried over.
                Assert.Equal(new object[] { "李四", "13900000001", "文三路100号", 2L, "A1", 198.0 }, new[] { "ReceiverName", "ReceiverMobile", "ReceiverAddress", "OrderStatusID", "ActivityID", "PaymentAmount" }.Select(c => orders["1001001"][c]));
                // The encrypted order keeps the masked value in each plain column and the
                // ciphertext in the matching Encrypt column, plus the mobile search index.
                Assert.Equal(new object[] { "王*", "~enc~name~1001002", "139****0002", "~enc~mobile~1001002", "idx-mobile", "漕溪路**号", "~enc~addr~1001002" },
                    new[] { "ReceiverName", "ReceiverNameEncrypt", "ReceiverPhone", "ReceiverPhoneEncrypt", "ReceiverMobileStringIndex", "ReceiverAddress", "ReceiverAddressEncrypt" }.Select(c => orders["1001002"][c]));
                Assert.Equal(new object[] { "赵六", "江苏省", "中山路1号", "13700000003" }, new[] { "ReceiverName", "ReceiverState", "ReceiverAddress", "ReceiverPhone" }.Select(c => orders["AD2001"][c]));
                // Goods lines are keyed by EOrderGoodsID with their quantities; 1001002 and G2001
                // each have two lines.
                Assert.Equal(new[] { "1001001-1:2", "1001002-1:1", "1001002-2:1", "G2001-1:2", "G2001-2:1" },
                    env.Sql("SELECT EOrderGoodsID || ':' || Quantity AS Line FROM KS2_RetailOrderGoods ORDER BY EOrderGoodsID").AsEnumerable().Select(r => r["Line"]));

                // Downloading the same window again must not duplicate rows, and S2 adds none, so
                // the only group stays S1:3.
                BaseOrder order = new Order { KSCustomer_ID = "S1" };
                order.Download(new DateTime(2026, 12, 1), new DateTime(2026, 12, 3));
                order.KSCustomer_ID = "S2";
                order.Download(new DateTime(2026, 12, 1), new DateTime(2026, 12, 3));
                Assert.Equal(new[] { "S1:3" }, env.Sql("SELECT KSCustomer_ID || ':' || COUNT(*) AS Line FROM KS2_RetailOrder GROUP BY KSCustomer_ID").AsEnumerable().Select(r => r["Line"]));
            }
        }

        [Fact]
        public void OrderDownload_FollowsPagesAndDays()
        {
            using (var env = new TestEnv(store =>
            {
                var orders = (JArray)store["apps"]["ak-demo"]["orders"];
                for (int i = 0; i < 60; i++)
                {
                    var order = (JObject)orders[0].DeepClone();
                    order["orderNo"] = "P" + i;
                    // Even clones fall at 01:00 on 5 Dec and odd ones 30 hours later at 06:00 on 6
                    // Dec. All 60 are saved only if the download covers both days and every page.
                    order["createTime"] = new DateTime(2026, 12, 5).AddHours(i % 2 == 0 ? 1 : 30).ToString("yyyy-MM-dd HH:mm:ss");
                    orders.Add(order);
                }
            }))
            {
                BaseOrder order = new Order { KSCustomer_ID = "S1" };
                order.Download(new DateTime(2026, 12, 5), new DateTime(2026, 12, 7));
                // The P prefix leaves out the seed orders from the count.
                Assert.Equal(60, env.Sql("SELECT * FROM KS2_RetailOrder WHERE EOrderID LIKE 'P%'").Rows.Count);
            }
        }

        #endregion

        #region 发货

        [Fact]
        public void Delivery_MotherOrderSplitBySend_OtherWholeBySendV2_MarksShipped()
        {
            using (var env = new TestEnv())
            {
                DownloadOrders();
                // Maps each platform order number to its local RetailOrderID, which DeliveryInfo
                // needs.
                var ids = env.Sql("SELECT EOrderID, RetailOrderID FROM KS2_RetailOrder").AsEnumerable().ToDictionary(r => r["EOrderID"].ConvertToString(), r => r["RetailOrderID"].ConvertToString());
                // Holds back one line in each two-line order, so a send has to leave it out or be
                // forced.
                env.Exec("UPDATE KS2_RetailOrderGoods SET IsNotDelivery = 1 WHERE EOrderGoodsID IN ('G2001-2', '1001002-2')");
                IDelivery delivery = new Delivery("S1");

                // The mother order ships only its deliverable line, G2001-1, which appears on
                // platform order 2001001.
                Assert.Equal(1, delivery.DeliverySend(new DeliveryInfo { RetailOrderID = ids["AD2001"], EOrderID = "AD2001", LogisticsID = "ZTO", ExpressNo = "ZT1" }, false).Code);
                Assert.Equal(1, delivery.DeliverySend(new DeliveryInfo { RetailOrderID = ids["1001001"], EOrderID = "1001001", LogisticsID = "ZTO", ExpressNo = "ZT2" }, false).Code);
                // IsForceDeliver sends 1001002 even though one of its lines is held back.
                Assert.Equal(1, delivery.DeliverySend(new DeliveryInfo { RetailOrderID = ids["1001002"], EOrderID = "1001002", LogisticsID = "ZTO", ExpressNo = "ZT3", IsForceDeliver = true }, false).Code);

                var orders = env.App["orders"].ToDictionary(o => (string)o["orderNo"]);
                // Each shipment is rendered as logisticsCode/logisticsNo/lines; a single shipment
                // with one line is expected.
                Assert.Equal("ZTO/ZT1/G2001-1", string.Join(";", orders["2001001"]["shipments"].Select(s => s["logisticsCode"] + "/" + s["logisticsNo"] + "/" + string.Join(",", s["lines"]))));
                // The mother order's platform order ends at status 8, while the two whole sends
                // end at 5.
                Assert.Equal(8, (int)orders["2001001"]["status"]);
                Assert.Equal("ZTO/ZT2/1001001-1", string.Join(";", orders["1001001"]["shipments"].Select(s => s["logisticsCode"] + "/" + s["logisticsNo"] + "/" + string.Join(",", s["lines"]))));
                Assert.Equal(5, (int)orders["1001001"]["status"]);
                Assert.Equal(5, (int)orders["1001002"]["status"]);
                // Each shipped local order ends with OperatorStatus 5.
                Assert.Equal(new object[] { 5L, 5L, 5L }, env.Sql("SELECT OperatorStatus FROM KS2_RetailOrder").AsEnumerable().Select(r => r[0]));
                // Each send writes one success row to the upload log, in call order.
                Assert.Equal(new[] { "AD2001:1", "1001001:1", "1001002:1" }, env.Sql("SELECT EOrderID || ':' || IsSuccess AS Line FROM KS2_OrderStatusUploadLog ORDER BY ID").AsEnumerable().Select(r => r["Line"]));

                delivery.KSCustomer_ID = "S2";
                // ak-two has no order 1001001, so the platform's refusal surfaces as an exception
                // whose message includes its text.
                Assert.Contains("订单不存在: 1001001", Assert.Throws<Exception>(() => delivery.DeliverySend(new DeliveryInfo { RetailOrderID = ids["1001001"], EOrderID = "1001001", LogisticsID = "ZTO", ExpressNo = "ZT4" }, false)).Message);
            }
        }

        [Fact]
        public void Delivery_UnknownOrderOrPlatformRefusal_ThrowsTheCodesMessageAndLogs()
        {
            // Renaming the first seed order means the platform no longer knows 1001001, so a send
            // for it is refused.
            using (var env = new TestEnv(store => store["apps"]["ak-demo"]["orders"][0]["orderNo"] = "GONE"))
            {
                DownloadOrders();
                // Local order 99 for 1001001, which the platform does not hold.
                env.Exec("INSERT INTO KS2_RetailOrder (RetailOrderID, KSCustomer_ID, EOrderID) VALUES (99, 'S1', '1001001'); INSERT INTO KS2_RetailOrderGoods (RetailOrderID, EOrderGoodsID, Quantity) VALUES (99, '1001001-1', 2)");
                IDelivery delivery = new Delivery("S1");

                // A RetailOrderID with no local order throws 找不到符合的订单.
                var unknown = Assert.Throws<Exception>(() => delivery.DeliverySend(new DeliveryInfo { RetailOrderID = "12345", EOrderID = "X1", LogisticsID = "ZTO", ExpressNo = "ZT1" }, false));
                Assert.Equal("找不到符合的订单", unknown.Message);

                var refused = Assert.Throws<Exception>(() => delivery.DeliverySend(new DeliveryInfo { RetailOrderID = "99", EOrderID = "1001001", LogisticsID = "ZTO", ExpressNo = "ZT2" }, false));
                // The refusal message combines the order number, the platform's description, the
                // carrier and the tracking number.
                Assert.Equal("爱库存发货接口失败[1001001],错误描述：订单不存在: 1001001,expressName:ZTO,express_no:ZT2", refused.Message);

                // Both failures are logged with IsSuccess 0, in call order.
                Assert.Equal(new[] { "X1:0", "1001001:0" }, env.Sql("SELECT EOrderID || ':' || IsSuccess AS Line FROM KS2_OrderStatusUploadLog ORDER BY ID").AsEnumerable().Select(r => r["Line"]));
                // A refused send leaves OperatorStatus at 0.
                Assert.Equal(0L, env.Sql("SELECT OperatorStatus FROM KS2_RetailOrder WHERE RetailOrderID = 99").Rows[0][0]);
                // Only one entry titled 爱库存-Delivery reaches KS2_Log across the two failures.
                Assert.Single(env.Sql("SELECT * FROM KS2_Log WHERE Title = '爱库存-Delivery'").AsEnumerable());
            }
        }

        #endregion

        #region 旧接口

        [Fact]
        public void LegacyApi_ListsActivitiesAndTheirOrders_RecordsInvoices()
        {
            using (var env = new TestEnv())
            {
                // Builds the client from shop S1's API settings to call the activity endpoints
                // directly.
                var client = new ApiClient(new Common.Common().GetApiInfo("S1"));

                Assert.Equal(new[] { "A1" }, JObject.Parse(client.GetActivityList(1))["data"].Select(a => (string)a["activityid"]));
                // Asks for activity A1 with arguments 2 and 1; the reply reports total 2 and a
                // single entry, AD1002.
                var page = JObject.Parse(client.GetOrderList("A1", 2, 1))["data"];
                Assert.Equal(2, (int)page["total"]);
                Assert.Equal("AD1002", (string)Assert.Single(page["list"])["adorderid"]);
                Assert.Empty(JObject.Parse(client.GetOrderList("NOPE", 1, 10))["data"]["list"]);

                // Delivery takes a JSON array of orders; on success the carrier and number are
                // recorded as the invoice of the activity order in the store.
                Assert.True((bool)JObject.Parse(client.Delivery("[{\"adorderid\":\"AD1001\",\"logisticscompany\":\"中通快递\",\"logisticsno\":\"ZT9\"}]"))["success"]);
                Assert.Equal("中通快递/ZT9", env.App["activities"][0]["orders"][0]["invoice"]["logisticscompany"] + "/" + env.App["activities"][0]["orders"][0]["invoice"]["logisticsno"]);
                // An unknown adorderid is answered with success false instead of an exception.
                Assert.False((bool)JObject.Parse(client.Delivery("[{\"adorderid\":\"AD404\"}]"))["success"]);
            }
        }

        #endregion
    }
}
