namespace Torvoza.Kingshop.Api.AiKuCun
{
    /// <summary>
    /// The outer success reports the call. data.success carries the cancel result separately.
    /// </summary>
    public class cancelEbillOrderResponse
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
        public DataInfo data { get; set; }
    }
    public class DataInfo
    {
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool success { get; set; }
    }
}
