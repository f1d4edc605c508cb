namespace Torvoza.Kingshop.Api.AiKuCun
{
    /// <summary>
    /// 获取获取电子面单账号信息
    /// </summary>
    public class GetEbillSubscribesRequest_CanDelete
    {
        /// <summary>
        /// 物流公司编码
        /// </summary>
        public string logisticsCode { get; set; }
        /// <summary>
        /// 自定义模板打印路径
        /// </summary>
        public string customTemplateUrl { get; set; }
        /// <summary>
        /// 用户ID
        /// </summary>
        public string userId { get; set; }
        /// <summary>
        /// 物流对接平台，菜鸟传CAINIAO
        /// </summary>
        public string source { get; set; }
        /// <summary>
        /// 发货人信息
        /// </summary>
        public senderInfo SenderInfoData { get; set; }
    }
    /// <summary>
    /// 发货人信息
    /// </summary>
    public class senderInfo
    {
        /// <summary>
        /// 发货人省
        /// </summary>
        public string senderProvince { get; set; }
        /// <summary>
        /// 发货人市
        /// </summary>
        public string senderCity { get; set; }
        /// <summary>
        /// 发货人区
        /// </summary>
        public string senderDistrict { get; set; }
        /// <summary>
        /// 发货人街道
        /// </summary>
        public string senderStreet { get; set; }
        /// <summary>
        /// 发货人详细地址
        /// </summary>
        public string senderAddress { get; set; }
        /// <summary>
        /// 发货人姓名
        /// </summary>
        public string senderName { get; set; }
        /// <summary>
        /// 发货人手机号码
        /// </summary>
        public string senderMobile { get; set; }
        /// <summary>
        /// 固定电话
        /// </summary>
        public string senderPhone { get; set; }
        /// <summary>
        /// 订单列表
        /// </summary>
        public orderList[] orderListData { get; set; }
    }
    /// <summary>
    /// 订单列表
    /// </summary>
    public class orderList
    {
        /// <summary>
        /// 订单ID
        /// </summary>
        public string orderId { get; set; }
        /// <summary>
        /// 包裹ID
        /// </summary>
        public string packId { get; set; }
        /// <summary>
        /// 收货人信息
        /// </summary>
        public receiverInfo ReceiverInfoData { get; set; }
        /// <summary>
        /// 收费列表
        /// </summary>
        public serviceList[] serviceListData { get; set; }
        /// <summary>
        /// 商品列表
        /// </summary>
        public goodsList[] goodsListData { get; set; }
    }
    /// <summary>
    /// 收货人信息
    /// </summary>
    public class receiverInfo
    {
        /// <summary>
        /// 收货人省
        /// </summary>
        public string receiverProvinceName { get; set; }
        /// <summary>
        /// 收货人市
        /// </summary>
        public string receiverCityName { get; set; }
        /// <summary>
        /// 收货人区
        /// </summary>
        public string receiverDistrictName { get; set; }
        /// <summary>
        /// 收货人街道
        /// </summary>
        public string receiverStreetName { get; set; }
        /// <summary>
        /// 收货人详细地址
        /// </summary>
        public string receiverAddress { get; set; }
        /// <summary>
        /// 收货人姓名
        /// </summary>
        public string receiverName { get; set; }
        /// <summary>
        /// 收货人手机号码
        /// </summary>
        public string receiverMobile { get; set; }
        /// <summary>
        /// 收货人固话
        /// </summary>
        public string receiverPhone { get; set; }
    }
    /// <summary>
    /// 收费列表
    /// </summary>
    public class serviceList
    {
        /// <summary>
        /// 收费码（COD|DFH））
        /// </summary>
        public string serviceCode { get; set; }
        /// <summary>
        /// 收费值（代收货款或到付）
        /// </summary>
        public string serviceValue { get; set; }
    }
    /// <summary>
    /// 商品列表
    /// </summary>
    public class goodsList
    {
        /// <summary>
        /// 货物编码
        /// </summary>
        public string goodsNo { get; set; }
        /// <summary>
        /// 货物名
        /// </summary>
        public string goodsName { get; set; }
        /// <summary>
        /// 规格型号
        /// </summary>
        public string goodsSpecs { get; set; }
        /// <summary>
        /// 商品数量
        /// </summary>
        public string goodsCount { get; set; }
    }
}
