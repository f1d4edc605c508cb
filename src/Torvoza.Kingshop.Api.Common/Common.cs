/*
 * Shop-level helpers for platform API code. GetApiInfo reads a shop's platform ID, keys and seller
 * number from KS2_Customer and throws when the shop is unknown. StockInventoryBeforeDownOrder
 * downloads a shop's orders of the last day through any BaseOrder. ConvertTimeStamp and
 * CallApiSuccess provide Unix timestamps and rows for the API call log.
 */
using System;
using System.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.Kingshop.Api.Interface;

namespace Torvoza.Kingshop.Api.Common
{
    public class Common
    {
        /// <summary>
        /// 店铺的平台接口信息
        /// </summary>
        public ApiInfo GetApiInfo(string ksCustomerId)
        {
            DataTable dt = DbHelper.Query("SELECT PlatformID, AppKey, AppSecret, SellerNo FROM KS2_Customer WHERE KSCustomer_ID = @p0", ksCustomerId);
            if (dt.Rows.Count == 0)
            {
                throw new Exception("找不到店铺[" + ksCustomerId + "]");
            }
            // If several rows share the shop ID, only the first is used.
            DataRow dr = dt.Rows[0];
            return new ApiInfo
            {
                PlatformID = dr["PlatformID"].ConvertToInt(),
                AppKey = dr["AppKey"].ConvertToString(),
                AppSecret = dr["AppSecret"].ConvertToString(),
                SellerNo = dr["SellerNo"].ConvertToString()
            };
        }

        /// <summary>
        /// 同步库存前先下载店铺最近一天的订单
        /// </summary>
        public void StockInventoryBeforeDownOrder(BaseOrder order, string ksCustomerId)
        {
            order.KSCustomer_ID = ksCustomerId;
            // The shop ID is set on the order before Download; the window ends now and starts 24
            // hours earlier.
            order.Download(DateTime.Now.AddDays(-1), DateTime.Now);
        }

        /// <summary>
        /// Unix 时间戳（秒）
        /// </summary>
        public static long ConvertTimeStamp(DateTime time)
        {
            // A DateTime of Utc kind is taken as UTC, and Local or Unspecified as local time,
            // before counting whole seconds since 1970-01-01 UTC.
            return new DateTimeOffset(time).ToUnixTimeSeconds();
        }

        /// <summary>
        /// 记录接口调用
        /// </summary>
        public static void CallApiSuccess(string sellerNo, string platform, string method)
        {
            // The call time is stored as local time.
            DbHelper.Execute("INSERT INTO KS2_ApiCallLog (SellerNo, Platform, Method, CallTime) VALUES (@p0, @p1, @p2, @p3)", sellerNo, platform, method, DateTime.Now);
        }
    }
}
