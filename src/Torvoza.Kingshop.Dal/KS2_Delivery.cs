/*
 * Data access used when shipping an order and when looking up logistics and shop settings.
 * KS2_RetailOrder and KS2_RetailOrderDelivery read the order header, the lines to ship and the
 * number of held-back lines, and write status upload logs. KS2_Logistics returns a logistics
 * company and its per-platform codes as two tables. KS2_Customer finds a platform's API URL and
 * picks the shops of a platform with a named setting turned on.
 */
using System;
using System.Data;
using System.Linq;
using Torvoza.Common.Dal;
using Torvoza.Core;

namespace Torvoza.Kingshop.Dal
{
    public class KS2_RetailOrder
    {
        /// <summary>
        /// 发货用的订单信息（含活动ID）
        /// </summary>
        public DataSet OtherSelectDeliveryByID(string retailOrderId, string eOrderId)
        {
            var ds = new DataSet();
            // Both IDs must match, so a mismatched pair returns an empty table rather than the
            // order.
            ds.Tables.Add(DbHelper.Query("SELECT RetailOrderID, EOrderID, KSCustomer_ID, ActivityID FROM KS2_RetailOrder WHERE RetailOrderID = @p0 AND EOrderID = @p1", retailOrderId, eOrderId));
            return ds;
        }
    }

    public class KS2_RetailOrderDelivery
    {
        /// <summary>
        /// 要发货的明细：标记不发货的明细除非强制发货否则不取
        /// </summary>
        public DataSet GetGoodsByRetailOrderIDAndEOrderID(string retailOrderId, string eOrderId, bool isForceDeliver)
        {
            var ds = new DataSet();
            // DbHelper binds the bool @p2 as 1 or 0; at 1 the IsNotDelivery test is bypassed,
            // otherwise lines with IsNotDelivery null or 0 are returned, ordered by g.ID.
            ds.Tables.Add(DbHelper.Query("SELECT g.EOrderGoodsID, g.Quantity FROM KS2_RetailOrderGoods g JOIN KS2_RetailOrder o ON o.RetailOrderID = g.RetailOrderID " +
                "WHERE o.RetailOrderID = @p0 AND o.EOrderID = @p1 AND (@p2 = 1 OR IFNULL(g.IsNotDelivery, 0) = 0) ORDER BY g.ID", retailOrderId, eOrderId, isForceDeliver));
            return ds;
        }

        /// <summary>
        /// 标记不发货的明细数，大于 0 为拆单发货
        /// </summary>
        public int GetIsNotDeliverySplitRetailOrderByRetailOrderID(string retailOrderId)
        {
            // COUNT(*) always returns one row, so Rows[0] exists even for an unknown order and
            // gives 0; only IsNotDelivery equal to 1 is counted.
            return DbHelper.Query("SELECT COUNT(*) AS Num FROM KS2_RetailOrderGoods WHERE RetailOrderID = @p0 AND IsNotDelivery = 1", retailOrderId).Rows[0]["Num"].ConvertToInt();
        }

        /// <summary>
        /// 记录订单状态上传日志
        /// </summary>
        public void InsertOrderStatusUploadLogAsync(string eOrderId, bool isSuccess, string jsonData, string errorMessage)
        {
            // Runs synchronously and returns after the insert; isSuccess is stored as 1 or 0.
            DbHelper.Execute("INSERT INTO KS2_OrderStatusUploadLog (EOrderID, IsSuccess, JsonData, ErrorMessage, CreateTime) VALUES (@p0, @p1, @p2, @p3, @p4)",
                eOrderId, isSuccess, jsonData, errorMessage, DateTime.Now);
        }
    }

    public class KS2_Logistics
    {
        /// <summary>
        /// Tables[0] 物流公司，Tables[1] 各平台的物流公司编码
        /// </summary>
        public DataSet SelectByID(string logisticsId)
        {
            var ds = new DataSet();
            // The two queries run one after the other on separate connections; Tables[1] is filled
            // from KS2_LogisticsPlatform whether or not Tables[0] has a row.
            ds.Tables.Add(DbHelper.Query("SELECT * FROM KS2_Logistics WHERE LogisticsID = @p0", logisticsId));
            ds.Tables.Add(DbHelper.Query("SELECT PlatformID, PlatformCode FROM KS2_LogisticsPlatform WHERE LogisticsID = @p0", logisticsId));
            return ds;
        }
    }

    public class KS2_Customer
    {
        /// <summary>
        /// 平台接口地址，未设置时为空
        /// </summary>
        public string GetApiUrlForPlatformID(int platformId)
        {
            DataTable dt = DbHelper.Query("SELECT ApiUrl FROM KS2_Platform WHERE PlatformID = @p0", platformId);
            // An unknown platform gives an empty string instead of throwing.
            return dt.Rows.Count > 0 ? dt.Rows[0]["ApiUrl"].ConvertToString() : "";
        }

        /// <summary>
        /// 开启了该设置的平台店铺：本店铺开启时只返回本店铺，否则返回平台所有开启的店铺
        /// </summary>
        public DataTable GetWaybillKS2Customer(string ksCustomerId, int platformId, string settingName)
        {
            DataTable dt = DbHelper.Query("SELECT c.KSCustomer_ID, s.SettingValue FROM KS2_Customer c JOIN KS2_CustomerSetting s ON s.KSCustomer_ID = c.KSCustomer_ID " +
                "WHERE c.PlatformID = @p0 AND s.SettingName = @p1 ORDER BY c.KSCustomer_ID", platformId, settingName);
            // The setting value is checked in memory: only rows whose SettingValue converts to
            // true remain. Example: A and B on, C off; asking for B returns only B, asking for C
            // returns A and B.
            var rows = dt.AsEnumerable().Where(r => r["SettingValue"].ConvertToBool()).ToList();
            var own = rows.Where(r => r["KSCustomer_ID"].ConvertToString() == ksCustomerId).ToList();
            // Clone copies the columns but not the rows, and ImportRow copies each chosen row into
            // that empty copy.
            DataTable result = dt.Clone();
            (own.Count > 0 ? own : rows).ForEach(r => result.ImportRow(r));
            return result;
        }
    }
}
