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
    /// 电子面单任务，经插件类调用替身
    /// </summary>
    public class EBillTests
    {
        /// <summary>
        /// 下载示例订单并指定物流公司，返回零售订单号（按平台订单号）
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> Orders(TestEnv env, string logisticsId = "ZTO")
        {
            // Downloads over a fixed range, then gives every order the same carrier code (ZTO
            // unless stated); keyed by EOrderID, so a repeated one would throw.
            BaseOrder order = new Order { KSCustomer_ID = "S1" };
            order.Download(new DateTime(2026, 12, 1), new DateTime(2026, 12, 3));
            env.Exec("UPDATE KS2_RetailOrder SET LogisticsID = @p0", logisticsId);
            return env.Sql("SELECT EOrderID, RetailOrderID FROM KS2_RetailOrder").AsEnumerable().ToDictionary(r => r["EOrderID"].ConvertToString(), r => r["RetailOrderID"].ConvertToString());
        }

        private static IExpressEBill Shop(string shop)
        {
            return new AiKuCunExpressEBill { KSCustomer_ID = shop };
        }

        private static DataTable WayCode(string shop, string branchCode, params string[] retailOrderIds)
        {
            return Shop(shop).GetWayCode(TestEnv.Table("RetailOrderID", retailOrderIds), new DataTable(), branchCode);
        }

        /// <summary>
        /// 申通：店铺保存了网点地址，但平台未给本应用开通
        /// </summary>
        private static void SavedAddressWithoutService(TestEnv env)
        {
            // The carrier, branch and address rows let the plugin reach the platform, so the
            // refusal checked later (A0401) comes from the platform itself.
            env.Exec("INSERT INTO KS2_Logistics (LogisticsID, CpCode, TemplateUrl, KSCustTemplateUrl) VALUES ('STO', 'STO', 'sto', 'sto'); " +
                "INSERT INTO KS2_WaybillBranch (KSCustomer_ID, CpCode, BranchCode, EExpressType) VALUES ('S1', 'STO', 'STO-01', 11); " +
                "INSERT INTO KS2_WaybillAddress (KSCustomer_ID, CpCode, BranchCode, Provice, City, Area, Town, Address) VALUES ('S1', 'STO', 'STO-01', '浙江省', '杭州市', '余杭区', '', '文一西路9号')");
        }

        [Fact]
        public void GetWayCode_IssuesNumbersWithPrintDataForSeveralOrders_OnlyOnceEach()
        {
            using (var env = new TestEnv())
            {
                var ids = Orders(env);

                DataTable result = WayCode("S1", "", ids.Values.ToArray());

                Assert.Equal(ids.Values.OrderBy(i => i), result.AsEnumerable().Where(r => (int)r["Code"] == 0).Select(r => r["RetailOrderID"].ConvertToString()).OrderBy(i => i));
                var saved = env.Sql("SELECT * FROM KS2_ExpressEBill").AsEnumerable().ToDictionary(r => r["RetailOrderID"].ConvertToString());
                Assert.Equal(result.AsEnumerable().Select(r => r["ExpressNo"]).OrderBy(n => n), saved.Values.Select(r => r["ExpressNo"]).OrderBy(n => n));
                var print = JObject.Parse(saved[ids["1001002"]]["PrintData"].ConvertToString());
                // Receiver fields reach the print data exactly as the order stores them.
                Assert.Equal(new[] { "~enc~name~1001002", "~enc~mobile~1001002", "~enc~addr~1001002" }, new[] { "receiverName", "receiverMobile", "receiverAddress" }.Select(k => (string)print["receiver"][k]));
                Assert.Equal(new[] { "张三", "0571-88886666", "13800000000", "文一西路1号" }, new[] { "senderName", "senderPhone", "senderMobile", "senderAddress" }.Select(k => (string)print["sender"][k]));
                // One platform waybill per order: the download yields three orders.
                Assert.Equal(3, env.App["waybills"].Count());

                // A second request for the same orders returns no rows and saves nothing more, so
                // each order gets only one number.
                Assert.Empty(WayCode("S1", "", ids.Values.ToArray()).Rows);
                Assert.Equal(3, env.Sql("SELECT * FROM KS2_ExpressEBill").Rows.Count);
            }
        }

        [Fact]
        public void GetWayCode_OrdersOfTwoShops_EachIssuedUnderItsOwnApp()
        {
            using (var env = new TestEnv(store => store["apps"]["ak-two"]["netSites"] = JArray.Parse("[{\"logisticsCode\":\"ZTO\",\"netSiteList\":[{\"netSiteCode\":\"ZTO-SH01\",\"senderAddress\":\"桂平路5号\"}]}]")))
            {
                var ids = Orders(env);
                // An order of shop S2, which has the e-bill setting on, is requested through S1.
                env.Exec("INSERT INTO KS2_CustomerSetting VALUES ('S2', 'KS2_ISOpenAiKuCunExpressEBill', '1'); INSERT INTO KS2_RetailOrder (KSCustomer_ID, PlatformID, EOrderID, ReceiverName, LogisticsID) VALUES ('S2', 30, 'S2-0001', '韩梅梅', 'ZTO')");
                string other = env.Sql("SELECT RetailOrderID FROM KS2_RetailOrder WHERE EOrderID = 'S2-0001'").Rows[0][0].ConvertToString();

                DataTable result = WayCode("S1", "", ids["1001001"], ids["AD2001"], other);

                Assert.All(result.AsEnumerable(), r => Assert.Equal(0, r["Code"]));
                // S2's order is issued under app ak-two with that app's sender address, while S1's
                // orders stay under the default app: the app follows each order's shop.
                Assert.Equal(new[] { "S2-0001:桂平路5号" }, env.AppOf("ak-two")["waybills"].Select(w => w["tradeNo"] + ":" + w["senderInfo"]["senderAddress"]));
                Assert.Equal(new[] { "1001001", "AD2001" }, env.App["waybills"].Select(w => (string)w["tradeNo"]).OrderBy(t => t));
            }
        }

        [Fact]
        public void GetWayCode_HarmlessMistakes_GiveTheCodesAnswers()
        {
            using (var env = new TestEnv())
            {
                var ids = Orders(env, "YTO");
                // Setup faults throw; per-order refusals come back as rows with Code -500. Here
                // YTO has no e-bill mapping.
                Assert.Equal("物流公司资料对应电子面单编号设置有误。", Assert.Throws<Exception>(() => WayCode("S1", "", ids["1001001"])).Message);

                SavedAddressWithoutService(env);
                env.Exec("UPDATE KS2_RetailOrder SET LogisticsID = 'STO' WHERE RetailOrderID = @p0", ids["AD2001"]);
                var refused = Assert.Single(WayCode("S1", "", ids["AD2001"]).AsEnumerable());
                Assert.Equal(-500, refused["Code"]);
                Assert.Contains("未开通物流公司[STO]的电子面单服务", refused["Msg"].ConvertToString());

                // Only the platform ID changes, and the receiver check then throws for that order.
                env.Exec("UPDATE KS2_RetailOrder SET LogisticsID = 'ZTO', PlatformID = 7 WHERE RetailOrderID = @p0", ids["1001002"]);
                Assert.Equal("零售订单[" + ids["1001002"] + "]收货人信息未解密，请先解密后再获取电子面单", Assert.Throws<Exception>(() => WayCode("S1", "", ids["1001002"])).Message);

                // Without any shop setting the order is refused as a -500 row, and across all
                // these cases nothing is saved.
                env.Exec("UPDATE KS2_RetailOrder SET LogisticsID = 'ZTO'; DELETE FROM KS2_CustomerSetting");
                var noShop = Assert.Single(WayCode("S1", "", ids["1001001"]).AsEnumerable());
                Assert.Equal(new object[] { -500, "零售订单[" + ids["1001001"] + "] 未设置开启爱库存电子面单的店铺" }, new[] { noShop["Code"], noShop["Msg"] });
                Assert.Empty(env.Sql("SELECT * FROM KS2_ExpressEBill").Rows);
            }
        }

        [Fact]
        public void CancelByRetailOrder_MarksCancelledAndCancelsTheNumber_UnknownNumberFails()
        {
            using (var env = new TestEnv())
            {
                var ids = Orders(env);
                string number = WayCode("S1", "", ids["1001001"]).Rows[0]["ExpressNo"].ConvertToString();

                Assert.Equal(0, Shop("S1").CancelWayBill(ids["1001001"], "u1").Code);
                // The column reads back as a long, hence 1L.
                Assert.Equal(1L, env.Sql("SELECT IsCancel FROM KS2_ExpressEBill WHERE ExpressNo = @p0", number).Rows[0][0]);
                Assert.True((bool)env.App["waybills"].Single(w => (string)w["logisticsNo"] == number)["cancelled"]);

                // A number the platform never issued: its B0001 answer is passed into Msg with
                // Code -1.
                env.Exec("INSERT INTO KS2_ExpressEBill (RetailOrderID, ExpressNo, KSCustomer_ID, CpCode) VALUES (@p0, 'ZTO404', 'S1', 'ZTO')", ids["AD2001"]);
                ApiResult unknown = Shop("S1").CancelWayBill(ids["AD2001"], "u1");
                Assert.Equal(-1, unknown.Code);
                Assert.Equal("取消失败；异常编码:B0001 异常内容:面单号不存在或已取消: ZTO404", unknown.Msg);
            }
        }

        [Fact]
        public void BranchDownload_SavesNetSites_ReplacingOld_NoneFails()
        {
            using (var env = new TestEnv())
            {
                env.Exec("INSERT INTO KS2_WaybillBranch (KSCustomer_ID, CpCode, BranchCode) VALUES ('S1', 'ZTO', 'OLD')");

                // Success is Code 1 here, unlike 0 for issuing and cancelling; the OLD branch is
                // replaced, not kept.
                Assert.Equal(1, Shop("S1").DownloadBranchAccount(new ExpressEBillInfo { KSCustomer_ID = "S1", CpCode = "ZTO" }).Code);
                Assert.Equal(new[] { "ZTO-HZ01:杭州西湖网点:11", "ZTO-HZ02:杭州滨江网点:11" }, env.Sql("SELECT BranchCode || ':' || BranchName || ':' || EExpressType AS Line FROM KS2_WaybillBranch ORDER BY BranchCode").AsEnumerable().Select(r => r["Line"]));
                Assert.Equal(new[] { "ZTO-HZ01:浙江省杭州市西湖区文新街道文一西路1号", "ZTO-HZ02:浙江省杭州市滨江区长河街道江南大道2号" },
                    env.Sql("SELECT BranchCode || ':' || Provice || City || Area || Town || Address AS Line FROM KS2_WaybillAddress ORDER BY BranchCode").AsEnumerable().Select(r => r["Line"]));

                var ids = Orders(env);
                // The branch code picks which saved address is the sender's, here ZTO-HZ02.
                WayCode("S1", "ZTO-HZ02", ids["1001001"]);
                Assert.Equal("江南大道2号", (string)JObject.Parse(env.Sql("SELECT PrintData FROM KS2_ExpressEBill").Rows[0][0].ConvertToString())["sender"]["senderAddress"]);

                ApiResult none = Shop("S1").DownloadBranchAccount(new ExpressEBillInfo { KSCustomer_ID = "S1", CpCode = "YTO" });
                Assert.Equal(-1, none.Code);
                Assert.Equal("根据店铺[S1]的参数，未获取到物流公司[YTO]的签约网点！", none.Msg);
            }
        }

        [Fact]
        public void OrderWayBill_ReturnsNumberAndPrintDataWithSenderNumbersInPlace_SavesNothing_FailureIsMinus500()
        {
            using (var env = new TestEnv())
            {
                var info = new OrderExpressEBillInfo
                {
                    KsCustomerID = "S1", BillID = "B-77", CpCode = "ZTO", SendName = "张三", SendPhone = "0571-1111", SendMobile = "13811112222",
                    ReceiverState = "浙江省", ReceiverCity = "杭州市", ReceiverDistrict = "西湖区", ReceiverAddress = "天目山路3号", ReceiverName = "周八", ReceiverMobile = "13512345678",
                    Data = "{\"TemplateUrl\":\"zto-custom\"}"
                };
                // The caller's sender numbers go into the print data as given, and no record is
                // saved.
                ApiLogisticsInfoResult result = ((IOrderWayBill)new AiKuCunExpressEBill()).GetOrderWayBill(info);

                Assert.Equal(0, result.Code);
                Assert.Equal("B-77", result.Id);
                var print = JObject.Parse(result.PrintData);
                Assert.Equal(result.ExpressNo, (string)print["logisticsNo"]);
                Assert.Equal(new[] { "0571-1111", "13811112222", "周八" }, new[] { (string)print["sender"]["senderPhone"], (string)print["sender"]["senderMobile"], (string)print["receiver"]["receiverName"] });
                Assert.Equal(result.ExpressNo, (string)JObject.Parse(result.ResultData)["data"]["logisticsNoInfoList"][0]["logisticsNo"]);
                Assert.Empty(env.Sql("SELECT * FROM KS2_ExpressEBill").Rows);

                SavedAddressWithoutService(env);
                info.CpCode = "STO";
                info.CustIDORBranchCode = "STO-01";
                ApiLogisticsInfoResult failed = ((IOrderWayBill)new AiKuCunExpressEBill()).GetOrderWayBill(info);
                // A platform refusal gives -500 and quotes its code A0401.
                Assert.Equal(-500, failed.Code);
                Assert.StartsWith("获取电子面单号异常， 爱库存电子面单接口返回异常内容: 异常编号:A0401", failed.Msg);
            }
        }

        [Fact]
        public void CancelByNumber_CancelsKnownNumber_OtherwiseMinus1()
        {
            using (var env = new TestEnv())
            {
                var ids = Orders(env);
                string number = WayCode("S1", "", ids["1001001"]).Rows[0]["ExpressNo"].ConvertToString();
                IOrderWayBill eBill = new AiKuCunExpressEBill();

                Assert.Equal(0, eBill.CancelWayBill("S1", ids["1001001"], "1001001", "ZTO", number).Code);
                Assert.True((bool)env.App["waybills"][0]["cancelled"]);

                // The platform marks the number cancelled, so cancelling it again fails with
                // B0001.
                ApiResult again = eBill.CancelWayBill("S1", ids["1001001"], "1001001", "ZTO", number);
                Assert.Equal(-1, again.Code);
                Assert.Equal("取消失败；异常编码:B0001 异常内容:面单号不存在或已取消: " + number, again.Msg);

                env.Exec("DELETE FROM KS2_CustomerSetting");
                ApiResult noShop = eBill.CancelWayBill("S1", ids["1001001"], "1001001", "ZTO", number);
                // Without a shop setting the refusal is the plugin's own message, not a platform
                // code.
                Assert.Equal(new object[] { -1, "未设置开启抖音电子面单的店铺" }, new object[] { noShop.Code, noShop.Msg });
            }
        }
    }
}
