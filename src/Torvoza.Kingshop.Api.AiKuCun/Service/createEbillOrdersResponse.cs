namespace Torvoza.Kingshop.Api.AiKuCun
{
    /// <summary>
    /// Results are reported per package. Created waybills come back in data.logisticsNoInfoList,
    /// and rejected packages in data.errorInfoList.
    /// </summary>
    public class createEbillOrdersResponse
    {
        /// <summary>
        /// 调用结果
        /// </summary>
        public bool success { get; set; }
        /// <summary>
        /// 业务结果码
        /// </summary>
        public string code { get; set; }
        /// <summary>
        /// 业务结果描述
        /// </summary>
        public string message { get; set; }
        /// <summary>
        /// 返回的结果对象
        /// </summary>
        public logisticsNoInfoData data { get; set; }
    }
    /// <summary>
    /// In both lists orderId and packId identify the package. This ties results back to the
    /// orderList entries sent in the request.
    /// </summary>
    public class logisticsNoInfoData
    {
        /// <summary>
        /// 成功列表
        /// </summary>
        public LogisticsNoInfoList[] logisticsNoInfoList { get; set; }
        /// <summary>
        /// 失败列表
        /// </summary>
        public ErrorInfoList[] errorInfoList { get; set; }
    }
    /// <summary>
    /// One created waybill. subLogisticsNos is a single string, not an array, even when several
    /// child numbers exist.
    /// </summary>
    public class LogisticsNoInfoList
    {
        /// <summary>
        /// 物流公司编码
        /// </summary>
        public string logisticsCode { get; set; }
        /// <summary>
        /// 订单ID
        /// </summary>
        public string orderId { get; set; }
        /// <summary>
        /// 包裹编号
        /// </summary>
        public string packId { get; set; }
        /// <summary>
        /// 物流单号
        /// </summary>
        public string logisticsNo { get; set; }
        /// <summary>
        /// 物流公司分拣编号
        /// </summary>
        public string sortCode { get; set; }
        /// <summary>
        /// 物流公司分拨中心编码
        /// </summary>
        public string packageCenterCode { get; set; }
        /// <summary>
        /// 物流公司分拨中心名称
        /// </summary>
        public string packageCenterName { get; set; }
        /// <summary>
        /// 物流公司电子面单短地址池
        /// </summary>
        public string shortAddressCode { get; set; }
        /// <summary>
        /// 物流公司电子面单短地址池名称
        /// </summary>
        public string shortAddressName { get; set; }
        /// <summary>
        /// 物流公司电子面单运单定制区域
        /// </summary>
        public string extraResp { get; set; }
        /// <summary>
        /// 子母单对应的从单号
        /// </summary>
        public string subLogisticsNos { get; set; }
        /// <summary>
        /// 物流对接平台，菜鸟传CAINIAO
        /// </summary>
        public string source { get; set; }
        /// <summary>
        /// 用于对接物流公司用于物流公司对单号区分直属加盟商场景，如加盟商场景可传加盟商标识
        /// </summary>
        public string shippingCode { get; set; }
    }
    /// <summary>
    /// A rejected package. It carries no logisticsNo, only the error code and text.
    /// </summary>
    public class ErrorInfoList
    {
        /// <summary>
        /// 订单ID
        /// </summary>
        public string orderId { get; set; }
        /// <summary>
        /// 包裹编号
        /// </summary>
        public string packId { get; set; }
        /// <summary>
        /// 物流对接平台，菜鸟传CAINIAO
        /// </summary>
        public string source { get; set; }
        /// <summary>
        /// 错误码
        /// </summary>
        public string errorCode { get; set; }
        /// <summary>
        /// 错误描述
        /// </summary>
        public string errorMsg { get; set; }
    }
}
