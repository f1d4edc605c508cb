namespace Torvoza.Kingshop.Api.AiKuCun
{
    /// <summary>
    /// Like the create response, results are split into data.printInfoList and data.errorInfoList,
    /// keyed by orderId and logisticsNo.
    /// </summary>
    public class getPrintInfoResponse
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
        public PrintInfo data { get; set; }
    }
    public class PrintInfo
    {
        /// <summary>
        /// 成功列表
        /// </summary>
        public Printinfolist[] printInfoList { get; set; }
        /// <summary>
        /// 失败列表
        /// </summary>
        public Errorinfolist[] errorInfoList { get; set; }
    }
    /// <summary>
    /// mxEctData is the print payload as a string. sign belongs to that payload and should be kept
    /// with it.
    /// </summary>
    public class Printinfolist
    {
        /// <summary>
        /// 订单ID
        /// </summary>
        public string orderId { get; set; }
        /// <summary>
        /// 物流号
        /// </summary>
        public string logisticsNo { get; set; }
        /// <summary>
        /// 物流单打印内容
        /// </summary>
        public string mxEctData { get; set; }
        /// <summary>
        /// 物流公司生成签名信息,可用于验证单据是否伪造
        /// </summary>
        public string sign { get; set; }
    }
    /// <summary>
    /// Differs from ErrorInfoList in createEbillOrdersResponse only by letter case. C# names are
    /// case-sensitive, so both types live in this namespace.
    /// </summary>
    public class Errorinfolist
    {
        /// <summary>
        /// 订单ID
        /// </summary>
        public string orderId { get; set; }
        /// <summary>
        /// 物流号
        /// </summary>
        public string logisticsNo { get; set; }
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
