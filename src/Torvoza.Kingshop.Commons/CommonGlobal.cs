/*
 * Process-wide shared values: stock-sync progress by key in a thread-safe dictionary, the goods
 * name put on electronic waybills, two fixed code lookups, and a Json.NET resolver that writes
 * properties in ordinal name order.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Serialization;

namespace Torvoza.Kingshop.Commons
{
    public static class CommonGlobal
    {
        /// <summary>
        /// 库存同步进度（按进度键）
        /// </summary>
        public static readonly ConcurrentDictionary<string, int> StockProgressDic = new ConcurrentDictionary<string, int>();

        /// <summary>
        /// 电子面单上的商品名称
        /// </summary>
        public static string JDSendGoodsName = "商品";

        public static void AddOrUpdateStockProgressDic(string key, int progress)
        {
            // The indexer adds or overwrites, so repeated reports for one key keep only the latest
            // value.
            StockProgressDic[key] = progress;
        }

        public static void RemoveStockProgressDic(string key)
        {
            int progress;
            // A key that is absent is ignored, and the removed value is discarded.
            StockProgressDic.TryRemove(key, out progress);
        }
    }

    public static class GlobalStaticVariable
    {
        /// <summary>
        /// 顺丰的物流公司编码
        /// </summary>
        public static readonly Dictionary<string, string> SFBrandCode = new Dictionary<string, string> { { "SF", "顺丰速运" } };

        /// <summary>
        /// 京东产品类型：物流产品编码 -> 京东产品编码
        /// </summary>
        public static readonly Dictionary<string, string> DouDianJdProductType = new Dictionary<string, string> { { "1", "ed-m-0001" } };
    }

    /// <summary>
    /// 按属性名排序输出 JSON
    /// </summary>
    public class PropertySortResolver : DefaultContractResolver
    {
        protected override IList<JsonProperty> CreateProperties(System.Type type, Newtonsoft.Json.MemberSerialization memberSerialization)
        {
            // Ordinal comparison sorts by character code, independent of culture, so properties b,
            // A and a are written as A, a, b.
            return base.CreateProperties(type, memberSerialization).OrderBy(p => p.PropertyName, System.StringComparer.Ordinal).ToList();
        }
    }
}
