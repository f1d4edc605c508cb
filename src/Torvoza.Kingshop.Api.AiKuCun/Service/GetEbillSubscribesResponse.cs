namespace Torvoza.Kingshop.Api.AiKuCun
{
    /// <summary>
    /// 查询获取电子面单账号信息
    /// </summary>
    public class GetEbillSubscribesResponse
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
        public EbillSubscribesData[] data { get; set; }
    }
    /// <summary>
    /// One entry per logistics company in data. companyType stays a string, so checks for 1
    /// (merchant) or 0 (Cainiao) must compare text, not numbers.
    /// </summary>
    public class EbillSubscribesData
    {
        /// <summary>
        /// 物流公司编码
        /// </summary>
        public string logisticsCode { get; set; }
        /// <summary>
        /// 订阅网点类型。1 商家 0 菜鸟
        /// </summary>
        public string companyType { get; set; }
        /// <summary>
        /// 订阅返回的网点列表
        /// </summary>
        public NetSiteList[] netSiteList { get; set; }
    }
    /// <summary>
    /// One site from the subscription. Despite the sender prefix, these address fields describe the
    /// site itself.
    /// </summary>
    public class NetSiteList
    {
        /// <summary>
        /// 网点编码
        /// </summary>
        public string netSiteCode { get; set; }
        /// <summary>
        /// 网点名称
        /// </summary>
        public string netSiteName { get; set; }
        /// <summary>
        /// 网点省
        /// </summary>
        public string senderProvince { get; set; }
        /// <summary>
        /// 网点市
        /// </summary>
        public string senderCity { get; set; }
        /// <summary>
        /// 网点区
        /// </summary>
        public string senderDistrict { get; set; }
        /// <summary>
        /// 网点街道
        /// </summary>
        public string senderStreet { get; set; }
        /// <summary>
        /// 网点详细地址
        /// </summary>
        public string senderAddress { get; set; }

    }
}
