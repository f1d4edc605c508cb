/*
 * Declares what a platform plugin implements for stock sync, goods transfer, delivery, electronic
 * waybills and API client calls, plus the abstract BaseOrder for order download. IStock, IGoods,
 * IDelivery and IExpressEBill carry a settable KSCustomer_ID, while IOrderWayBill takes
 * ksCustomer_ID per call. BaseOrder.ConvertOrderStatusID combines the subclass's PlatformID with a
 * platform status to look up the system status.
 */
using System;
using System.Data;

namespace Torvoza.Kingshop.Api.Interface
{
    /// <summary>
    /// 库存同步
    /// </summary>
    public interface IStock
    {
        string KSCustomer_ID { get; set; }
        void UpLoadStock(DataTable dtBarcode);
        void UpO2oLoadStock(string O2oCustomerID, DataTable dtBarcode);
    }

    /// <summary>
    /// 商品下载与上传
    /// </summary>
    public interface IGoods
    {
        string KSCustomer_ID { get; set; }
        ApiResult DownLoadGoods(DataTable dtBarcode, string extendJson);
        void DownLoadGoods();
        ApiResult DownLoadGoodsRelate(string extendJson);
        void DownLoadO2oGoods(string O2oCustomerID);
        ApiResult Upload(DataTable dtGoods);
    }

    /// <summary>
    /// 发货
    /// </summary>
    public interface IDelivery
    {
        string KSCustomer_ID { get; set; }
        ApiResult DeliverySend(DeliveryInfo info, bool Auto, bool isReSend = false);
        void WaybillSend(DeliveryInfo info);
        ApiResult WholeOrderDelivery(DeliveryInfo info, bool Auto, bool isReSend = false);
    }

    /// <summary>
    /// 电子面单（按零售订单）
    /// </summary>
    public interface IExpressEBill
    {
        string KSCustomer_ID { get; set; }
        DataTable GetWayCode(DataTable orderTable, DataTable dtSfParam, string selBranchCode = "");
        ApiResult CancelWayBill(string retailOrderID, string UserNo);
        ApiResult DownloadBranchAccount(ExpressEBillInfo info);
        DataTable GetWaybillInfos(DataTable retailOrderTable);
        DataSet GetEbillSubscribesData(string sKsCustomer_ID, string cpCode, string brandCode);
    }

    /// <summary>
    /// 电子面单（单个面单）
    /// </summary>
    public interface IOrderWayBill
    {
        ApiLogisticsInfoResult GetOrderWayBill(OrderExpressEBillInfo info);
        ApiResult CancelWayBill(string ksCustomer_ID, string retailOrderID, string eOrderID, string cpCode, string waybillCode);
    }

    /// <summary>
    /// 平台接口客户端
    /// </summary>
    public interface IApiClient
    {
        string GetToken();
        string GetDecodePhone(string token, string json);
    }

    /// <summary>
    /// 订单下载基类
    /// </summary>
    public abstract class BaseOrder
    {
        public virtual string KSCustomer_ID { get; set; }

        /// <summary>
        /// ConvertOrderStatusID filters on this value, so a subclass must return its platform's ID
        /// before that lookup is made.
        /// </summary>
        public abstract int PlatformID { get; set; }

        /// <summary>
        /// Both times may be null, and status is optional with a default of null.
        /// </summary>
        public abstract void Download(DateTime? startTime, DateTime? endTime, string status = null);

        /// <summary>
        /// 平台订单状态转为系统订单状态（KS2_OrderStatus 对照表），无对照时为 0
        /// </summary>
        public int ConvertOrderStatusID(string platformStatus)
        {
            var dt = Torvoza.Common.Dal.DbHelper.Query("SELECT OrderStatusID FROM KS2_OrderStatus WHERE PlatformID = @p0 AND PlatformStatus = @p1", PlatformID, platformStatus);
            // Only the first matching row is used. No row, or an OrderStatusID that is null or not
            // numeric, gives 0.
            return dt.Rows.Count > 0 ? Torvoza.Core.ConvertService.ConvertToInt(dt.Rows[0]["OrderStatusID"]) : 0;
        }
    }
}
