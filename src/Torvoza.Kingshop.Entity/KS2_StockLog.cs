/*
 * One stock-sync log record: the shop, barcode and web goods, online and updated quantities,
 * success with a failure message, the sync type and the last update time.
 */
using System;

namespace Torvoza.Kingshop.Entity
{
    /// <summary>
    /// 库存同步日志
    /// </summary>
    public class KS2_StockLog
    {
        public string KSCustomer_ID { get; set; }
        public string Barcode { get; set; }
        public string WebGoods_No { get; set; }
        public string WebGoods_Name { get; set; }
        public int OnlineQuantity { get; set; }
        public int UpdateQuantity { get; set; }
        public bool IsSuccess { get; set; }
        public string FailMessage { get; set; }
        public string SyncType { get; set; }
        public DateTime LastUpdateTime { get; set; }
    }
}
