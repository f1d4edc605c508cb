/*
 * Command-line host that turns a job name and a shop ID into one call on the platform plugin
 * classes, prints the result and returns an exit code. Main checks the argument count and passes
 * the job, the shop and the remaining arguments to Run. It prints string results as they are and
 * any other result as indented JSON. Run creates the objects each job needs; the express e-bill
 * object is built up front and shared by every waybill case. Client and Barcodes turn a shop ID or
 * the argument list into an API client or a one-column barcode table.
 */
using System;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using Torvoza.Kingshop.Api.AiKuCun;
using Torvoza.Kingshop.Api.Interface;

namespace Torvoza.Kingshop.Example
{
    /// <summary>
    /// 示例宿主：为店铺创建插件类并执行命令行指定的一项任务
    /// 用法: dotnet run --project example -- &lt;任务&gt; &lt;KSCustomer_ID&gt; [参数...]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The job and the shop ID are both required; with fewer arguments the usage line is
            // printed and the exit code is 1.
            if (args.Length < 2)
            {
                Console.WriteLine("用法: <stock|goods|goods-relate|orders|deliver|waybills|cancel-waybills|branches|order-waybill|cancel-waybill|activities|activity-orders|invoice> <KSCustomer_ID> [参数...]");
                return 1;
            }
            try
            {
                object result = Run(args[0], args[1], args.Skip(2).ToArray());
                // Results such as "完成" print verbatim; lists, tables and result objects are
                // serialized to indented JSON.
                Console.WriteLine(result as string ?? JsonConvert.SerializeObject(result, Formatting.Indented));
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("错误: " + ex.Message);
                return 1;
            }
        }

        public static object Run(string job, string shop, string[] a)
        {
            var eBill = new AiKuCunExpressEBill { KSCustomer_ID = shop };
            switch (job)
            {
                case "stock":
                    IStock stock = new Stock(shop);
                    // Extra arguments become a barcode table; with none, null is passed rather
                    // than an empty table.
                    stock.UpLoadStock(a.Length > 0 ? Barcodes(a) : null);
                    return "完成";
                case "goods":
                    IGoods goods = new Goods(shop);
                    return goods.DownLoadGoods(a.Length > 0 ? Barcodes(a) : null, null);
                case "goods-relate":
                    return ((IGoods)new Goods(shop)).DownLoadGoodsRelate(null);
                case "orders":
                    BaseOrder order = new Order { KSCustomer_ID = shop };
                    // The optional first and second arguments are parsed as start and end times; a
                    // missing one is passed as null.
                    order.Download(a.Length > 0 ? DateTime.Parse(a[0]) : (DateTime?)null, a.Length > 1 ? DateTime.Parse(a[1]) : (DateTime?)null);
                    return "完成";
                case "deliver":
                    IDelivery delivery = new Delivery(shop);
                    // Needs four arguments in the order RetailOrderID, EOrderID, LogisticsID,
                    // ExpressNo; IsForceDeliver is left false.
                    return delivery.DeliverySend(new DeliveryInfo { RetailOrderID = a[0], EOrderID = a[1], LogisticsID = a[2], ExpressNo = a[3] }, false);
                case "waybills":
                    var orders = new DataTable();
                    orders.Columns.Add("RetailOrderID");
                    // The first argument is a comma-separated list, one row per ID, so "A1,A2"
                    // gives two rows; the optional second argument defaults to an empty string.
                    foreach (string id in a[0].Split(','))
                    {
                        orders.Rows.Add(id);
                    }
                    return ((IExpressEBill)eBill).GetWayCode(orders, new DataTable(), a.Length > 1 ? a[1] : "");
                case "cancel-waybills":
                    return ((IExpressEBill)eBill).CancelWayBill(a[0], "example");
                case "branches":
                    return ((IExpressEBill)eBill).DownloadBranchAccount(new ExpressEBillInfo { KSCustomer_ID = shop, CpCode = a[0] });
                case "order-waybill":
                    // The single argument is JSON deserialized into OrderExpressEBillInfo.
                    return ((IOrderWayBill)eBill).GetOrderWayBill(JsonConvert.DeserializeObject<OrderExpressEBillInfo>(a[0]));
                case "cancel-waybill":
                    return ((IOrderWayBill)eBill).CancelWayBill(shop, a[0], a[1], a[2], a[3]);
                case "activities":
                    return Client(shop).GetActivityList(int.Parse(a[0]));
                case "activity-orders":
                    return Client(shop).GetOrderList(a[0], int.Parse(a[1]), int.Parse(a[2]));
                case "invoice":
                    return Client(shop).Delivery(a[0]);
            }
            throw new ArgumentException("未知任务: " + job);
        }

        private static ApiClient Client(string shop)
        {
            // GetApiInfo runs on every call and throws when the shop has no KS2_Customer row.
            return new ApiClient(new Torvoza.Kingshop.Api.Common.Common().GetApiInfo(shop));
        }

        /// <summary>
        /// Builds a table whose one column is named Barcode, with one row per argument in argument
        /// order.
        /// </summary>
        private static DataTable Barcodes(string[] barcodes)
        {
            var dt = new DataTable();
            dt.Columns.Add("Barcode");
            foreach (string barcode in barcodes)
            {
                dt.Rows.Add(barcode);
            }
            return dt;
        }
    }
}
