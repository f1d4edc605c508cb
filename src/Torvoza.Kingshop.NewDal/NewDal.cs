/*
 * Small data-access helpers over DbHelper, each passing values as @p0, @p1 ... in argument order.
 * They cover a stock-sync log insert, an empty result table for electronic waybill requests, and a
 * query wrapper with a decryption check for order tables. They also include a per-order lookup of
 * shop settings that the Dal KS2_RetailOrderProcess inherits.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Torvoza.Common.Dal;
using Torvoza.Core;

namespace Torvoza.Kingshop.NewDal
{
    public class KS2_StockLog
    {
        /// <summary>
        /// 保存库存同步日志
        /// </summary>
        public void SaveStockLog(Entity.KS2_StockLog log)
        {
            // The ten values must stay in the same order as the column list, since each binds to
            // @pN by position.
            DbHelper.Execute("INSERT INTO KS2_StockLog (KSCustomer_ID, Barcode, WebGoods_No, WebGoods_Name, OnlineQuantity, UpdateQuantity, IsSuccess, FailMessage, SyncType, LastUpdateTime) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)",
                log.KSCustomer_ID, log.Barcode, log.WebGoods_No, log.WebGoods_Name, log.OnlineQuantity, log.UpdateQuantity, log.IsSuccess, log.FailMessage, log.SyncType, log.LastUpdateTime);
        }
    }

    public class KS2_ExpressEBill
    {
        /// <summary>
        /// 电子面单获取结果表
        /// </summary>
        public static DataTable CreateReturnEBill()
        {
            var dt = new DataTable("ReturnEBill");
            dt.Columns.Add("RetailOrderID");
            dt.Columns.Add("ExpressNo");
            // Only Code is typed as int; the other columns default to string.
            dt.Columns.Add("Code", typeof(int));
            dt.Columns.Add("Msg");
            return dt;
        }
    }

    public class KS2_Commons
    {
        public static DataSet GetTableBySql(string sql)
        {
            var ds = new DataSet();
            // The DataSet holds just this one query's table.
            ds.Tables.Add(DbHelper.Query(sql));
            return ds;
        }

        /// <summary>
        /// 检查其他平台的订单收货人是否仍为密文，返回提示信息，都已解密时返回空
        /// </summary>
        public static string CheckDecryptStatus(DataTable dt, int platformId)
        {
            // Only encrypt columns present in dt are checked, and dt must have PlatformID and
            // RetailOrderID columns.
            var columns = new[] { "ReceiverNameEncrypt", "ReceiverMobileEncrypt", "ReceiverPhoneEncrypt", "ReceiverAddressEncrypt" }.Where(c => dt.Columns.Contains(c)).ToList();
            // Orders of platformId itself are skipped. For example, with platformId 1, a platform
            // 2 row with a non-blank ReceiverMobileEncrypt is listed, while a platform 1 row never
            // is.
            var orders = dt.AsEnumerable()
                .Where(r => r["PlatformID"].ConvertToInt() != platformId && columns.Any(c => !string.IsNullOrWhiteSpace(r[c].ConvertToString())))
                .Select(r => r["RetailOrderID"].ConvertToString()).ToList();
            return orders.Count == 0 ? "" : "零售订单[" + string.Join(",", orders) + "]收货人信息未解密，请先解密后再获取电子面单";
        }
    }

    public class KS2_RetailOrderProcess
    {
        /// <summary>
        /// 按订单取其店铺的顺丰单独配置
        /// </summary>
        public DataTable SelectAloneExpressConfigInfo(DataTable dtOrder, List<string> columns)
        {
            var result = new DataTable();
            result.Columns.Add("RetailOrderID");
            columns.ForEach(c => result.Columns.Add(c));
            foreach (DataRow order in dtOrder.Rows)
            {
                DataRow row = result.NewRow();
                row["RetailOrderID"] = order["RetailOrderID"].ConvertToString();
                // One query per order row; the order's KSCustomer_ID selects its shop's settings.
                DataTable settings = DbHelper.Query("SELECT SettingName, SettingValue FROM KS2_CustomerSetting WHERE KSCustomer_ID = @p0", order["KSCustomer_ID"].ConvertToString());
                foreach (DataRow setting in settings.Rows)
                {
                    string name = setting["SettingName"].ConvertToString();
                    // Settings not named in columns are ignored, and requested settings the shop
                    // lacks stay DBNull.
                    if (columns.Contains(name))
                    {
                        row[name] = setting["SettingValue"];
                    }
                }
                result.Rows.Add(row);
            }
            return result;
        }
    }
}
