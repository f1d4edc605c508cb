/*
 * Data holders for old-interface orders and their goods lines. Every scalar, including amounts,
 * counts, quantities and times, is held as a string, so callers must convert these values before
 * using them as numbers or dates, and each order carries its goods in goodsList.
 */
using System.Collections.Generic;

namespace Torvoza.Kingshop.Entity.AiKuCun
{
    /// <summary>
    /// 爱库存订单（旧接口）
    /// </summary>
    public class AiKuCunOrderInfo
    {
        public string adorderid { get; set; }
        public string amount { get; set; }
        public string count { get; set; }
        public string orderstatus { get; set; }
        public string logisticsstatus { get; set; }
        public string ordertime { get; set; }
        public string paytime { get; set; }
        public string province { get; set; }
        public string city { get; set; }
        public string county { get; set; }
        public string receiver { get; set; }
        public string receiverTel { get; set; }
        public string receiverAddress { get; set; }
        public string remark { get; set; }
        /// <summary>
        /// Not initialized here, so it is null unless a caller or deserializer sets it.
        /// </summary>
        public List<AiKuCunGoodsInfo> goodsList { get; set; }
    }

    /// <summary>
    /// 爱库存订单商品（旧接口）
    /// </summary>
    public class AiKuCunGoodsInfo
    {
        public string skuid { get; set; }
        public string barcode { get; set; }
        public string brandid { get; set; }
        public string brandname { get; set; }
        public string name { get; set; }
        public string size { get; set; }
        public string color { get; set; }
        public string kuanhao { get; set; }
        /// <summary>
        /// Quantity kept as text; it must be parsed before any arithmetic.
        /// </summary>
        public string num { get; set; }
        public string realsettlementprice { get; set; }
    }
}
