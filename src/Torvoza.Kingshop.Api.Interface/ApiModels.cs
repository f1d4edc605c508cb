/*
 * Plain data carriers passed between the host, the plugin classes and the data layer: shop API
 * credentials, a code-and-message result and its e-bill extension, delivery input, branch download
 * parameters and the full request for one e-bill. They contain no logic.
 * OrderExpressEBillInfo.Data may hold an object or a JSON string.
 */
namespace Torvoza.Kingshop.Api.Interface
{
    /// <summary>
    /// 店铺的平台接口信息
    /// </summary>
    public class ApiInfo
    {
        /// <summary>
        /// Filled by Common.GetApiInfo from the shop's KS2_Customer row.
        /// </summary>
        public int PlatformID { get; set; }
        public string AppKey { get; set; }
        public string AppSecret { get; set; }
        public string SellerNo { get; set; }
    }

    /// <summary>
    /// 接口调用结果
    /// </summary>
    public class ApiResult
    {
        public int Code { get; set; }
        public string Msg { get; set; }
    }

    /// <summary>
    /// 电子面单结果
    /// </summary>
    public class ApiLogisticsInfoResult : ApiResult
    {
        /// <summary>
        /// Extra fields an e-bill request returns on top of Code and Msg.
        /// </summary>
        public string Id { get; set; }
        public string PrintData { get; set; }
        public string ResultData { get; set; }
        public string ExpressNo { get; set; }
    }

    /// <summary>
    /// 发货信息
    /// </summary>
    public class DeliveryInfo
    {
        /// <summary>
        /// Used together with EOrderID; the delivery queries in KS2_RetailOrder and
        /// KS2_RetailOrderDelivery filter on both.
        /// </summary>
        public string RetailOrderID { get; set; }
        public string EOrderID { get; set; }
        /// <summary>
        /// Matches the isForceDeliver flag of GetGoodsByRetailOrderIDAndEOrderID, which when true
        /// also returns lines marked not to deliver.
        /// </summary>
        public bool IsForceDeliver { get; set; }
        public string LogisticsID { get; set; }
        public string ExpressNo { get; set; }
    }

    /// <summary>
    /// 电子面单网点下载参数
    /// </summary>
    public class ExpressEBillInfo
    {
        /// <summary>
        /// The example host fills CpCode from the first argument of the branches job and
        /// KSCustomer_ID from the shop ID.
        /// </summary>
        public string CpCode { get; set; }
        public string KSCustomer_ID { get; set; }
    }

    /// <summary>
    /// 单个电子面单申请参数
    /// </summary>
    public class OrderExpressEBillInfo
    {
        /// <summary>
        /// 扩展数据（对象或 JSON）：branchCode、senderName、senderMobile、TemplateUrl
        /// </summary>
        public object Data { get; set; }
        /// <summary>
        /// The example host fills this class from a JSON argument, so these property names are the
        /// JSON keys; Json.NET matches them without regard to case.
        /// </summary>
        public string Warehouse_No { get; set; }
        public string Customer_id { get; set; }
        public string BillID { get; set; }
        public string CpCode { get; set; }
        public string KsCustomerID { get; set; }
        public string CustIDORBranchCode { get; set; }
        public string LogisticsCode { get; set; }
        public string SendName { get; set; }
        public string SendMobile { get; set; }
        public string SendPhone { get; set; }
        public string ProductCode { get; set; }
        public string ReceiverState { get; set; }
        public string ReceiverCity { get; set; }
        public string ReceiverDistrict { get; set; }
        public string ReceiverStreet { get; set; }
        public string ReceiverAddress { get; set; }
        public string ReceiverName { get; set; }
        public string ReceiverMobile { get; set; }
        public string ReceiverPhone { get; set; }
    }
}
