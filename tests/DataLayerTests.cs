/*
 * xUnit tests of the data-layer classes, each running on its own TestEnv that is disposed at the
 * end. Orders are seeded through NewOrder and Save, which load them into a temp batch and commit
 * it for shop S1.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Torvoza.Core;
using Torvoza.Kingshop.Entity;
using Xunit;

namespace Torvoza.Kingshop.Api.AiKuCun.Tests
{
    public class DataLayerTests
    {
        /// <summary>
        /// Builds an order for platform 30 with one goods line whose EOrderGoodsID is the order ID
        /// plus "-1".
        /// </summary>
        private static KS2_RetailOrderInfo NewOrder(string eOrderId, string barcode, int quantity)
        {
            return new KS2_RetailOrderInfo
            {
                EOrderID = eOrderId,
                PlatformID = 30,
                KS2_RetailOrderGoods = new List<KS2_RetailOrderGoodsInfo> { new KS2_RetailOrderGoodsInfo { EOrderGoodsID = eOrderId + "-1", BarCode = barcode, Quantity = quantity } }
            };
        }

        private static void Save(params KS2_RetailOrderInfo[] orders)
        {
            var process = new Dal.KS2_RetailOrderProcess();
            // A fresh GUID per call keeps batches apart, so each Save call commits only its own
            // orders.
            string guid = Guid.NewGuid().ToString();
            foreach (var order in orders)
            {
                process.InsertTempByEntity(order, guid);
            }
            process.SaveByTemp(guid, "S1");
        }

        [Fact]
        public void GetKSStock_IsStockOnHandLessUnshippedOrders_OnlyGivenBarcodes()
        {
            using (var env = new TestEnv())
            {
                env.Exec("INSERT INTO KS2_OnlineGoods (KSCustomer_ID, WebBarcodeNum, BarCode, WebQuantity) VALUES ('S1', '1001', 'B1001', 1), ('S1', '1002', 'B1002', 1), ('S2', '1001', 'B1001', 1)");
                Save(NewOrder("E1", "B1001", 3), NewOrder("E2", "B1001", 4), NewOrder("E3", "B1002", 9));
                // Going by the test name, status 5 takes E2 out of the unshipped orders, so its 4
                // units must not be subtracted, unlike E1's 3 and E3's 9.
                env.Exec("UPDATE KS2_RetailOrder SET OperatorStatus = 5 WHERE EOrderID = 'E2'");

                var all = new Dal.KS2_StockSync().GetKSStock("S1", null).Tables[0].AsEnumerable().ToDictionary(r => r["webBarcodeNum"].ConvertToString(), r => r["Quantity"].ConvertToInt());
                // Only S1's rows come back, even though S2 has the same barcode, and a shortfall
                // stays negative (-1) instead of being clamped to 0.
                Assert.Equal(new Dictionary<string, int> { { "1001", 17 }, { "1002", -1 } }, all);

                DataTable some = new Dal.KS2_StockSync().GetKSStock("S1", TestEnv.Table("Barcode", "B1002")).Tables[0];
                Assert.Equal("1002", Assert.Single(some.AsEnumerable())["webBarcodeNum"]);
            }
        }

        [Fact]
        public void SaveByTemp_DoesNotAddAnEOrderIDTheShopHas()
        {
            using (var env = new TestEnv())
            {
                Save(NewOrder("E1", "B1001", 1));
                // E1 already exists for S1 and E2 appears twice in this batch. The expected lines
                // E1:1 and E2:1 show that the stored E1 is kept and E2 is saved once.
                Save(NewOrder("E1", "B1001", 2), NewOrder("E2", "B1002", 1), NewOrder("E2", "B1002", 1));

                Assert.Equal(new[] { "E1:1", "E2:1" }, env.Sql("SELECT o.EOrderID || ':' || SUM(g.Quantity) AS Line FROM KS2_RetailOrder o JOIN KS2_RetailOrderGoods g ON g.RetailOrderID = o.RetailOrderID GROUP BY o.EOrderID ORDER BY o.EOrderID")
                    .AsEnumerable().Select(r => r["Line"].ConvertToString()));
            }
        }
    }
}
