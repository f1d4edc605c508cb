/*
 * Calls the platform's routed REST gateway: one URL for every call, with the operation named by an
 * interfaceName parameter. Each public method builds a parameter dictionary or a ready JSON string
 * and passes it to CallApi. CallApi adds the credentials, a nonce, a timestamp and format fields.
 * It serializes the endpoint parameters into a "body" entry, or a "query" entry for one logistics
 * method, and signs all entries with SHA-1. The body is posted as JSON with the remaining entries
 * in the query string. Several methods parse the response into result models, while Delivery and
 * Delivery_V2 reduce the response to an ApiResult with code 1 or -1.
 */
using Torvoza.Core;
using Torvoza.Kingshop.Api.Common;
using Torvoza.Kingshop.Api.Interface;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.Entity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Torvoza.Kingshop.Api.AiKuCun
{
    public class ApiClient2
    {
        private readonly ApiInfo _apiInfo;

        /// <summary>
        /// Default gateway address. Either constructor replaces it when a non-empty URL is stored
        /// for the platform.
        /// </summary>
        private string URL = "https://openapi.aikucun.com/route/rest";

        /// <summary>
        /// The two constructors differ only in where the ApiInfo comes from. This one takes it
        /// ready-made, and the other loads it by customer ID. Both then apply the same URL
        /// override.
        /// </summary>
        public ApiClient2(ApiInfo apiInfo)
	    {
            this._apiInfo = apiInfo;
            string sApiUrl = new Dal.KS2_Customer().GetApiUrlForPlatformID(_apiInfo.PlatformID);
            if (!string.IsNullOrEmpty(sApiUrl))
            {
                URL = sApiUrl;
            }
        }
        public ApiClient2(string ksCustomer_ID)
        {
            _apiInfo = new Common.Common().GetApiInfo(ksCustomer_ID);
            string sApiUrl = new Dal.KS2_Customer().GetApiUrlForPlatformID(_apiInfo.PlatformID);
            if (!string.IsNullOrEmpty(sApiUrl))
            {
                URL = sApiUrl;
            }
        }

        /// <summary>
        /// With isGet false, the path every caller here uses, apiParams is turned into one JSON
        /// string and the individual parameters are not sent. A non-empty jsonVal takes priority
        /// and is sent as is, in which case apiParams may be null. The appsecret entry is signed
        /// but removed before sending. When the API-log setting is on, the query, body and response
        /// are saved after the call.
        /// </summary>
        private string CallApi(string method, IDictionary<string, object> apiParams, bool isGet = false, string jsonVal = "")
        {
            var timestamp = Common.Common.ConvertTimeStamp(DateTime.Now).ToString();
            var requests = new Dictionary<string, object>();
            requests.Add("appid", _apiInfo.AppKey);
            requests.Add("appsecret", _apiInfo.AppSecret);
            requests.Add("noncestr", Guid.NewGuid().ToString());
            requests.Add("timestamp", timestamp);
            requests.Add("version", "1.0");
            requests.Add("format", "json");
            // The operation name travels as a parameter, not in the URL path, so every method
            // posts to the same URL.
            requests.Add("interfaceName", method);

            // In GET mode each parameter is signed and sent as its own query entry, and no JSON
            // body is produced.
            if (isGet)
            {
                foreach (var item in apiParams.Keys)
                {
                    requests.Add(item, apiParams[item]);
                }
            }
            else
            {
                // Caller-supplied JSON goes into the body unchanged, so its exact text, including
                // property order, is what gets signed.
                if (!string.IsNullOrWhiteSpace(jsonVal))
                    requests.Add("body", jsonVal);
                else
                {
                    // For this one method the serialized parameters go under "query". Only the
                    // "body" key is moved into the payload further down, so this JSON is
                    // URL-encoded into the query string and the payload stays empty.
                    if (method.Equals("mengxiang.logistics.lews.waybillServiceApply", StringComparison.InvariantCultureIgnoreCase))
                        requests.Add("query", apiParams.ToJson());
                    else
                        requests.Add("body", apiParams.ToJson());
                }                    
            }


            // The body or query JSON is included in the signed string, so the server's check
            // depends on the exact serialized text.
            string sign = GetSign(requests);
            requests.Add("sign", sign);

            requests.Remove("appsecret");


            StringBuilder builder = new StringBuilder();
            // Recorded before the HTTP request is made, so it runs even when the request fails.
            Common.Common.CallApiSuccess(_apiInfo.SellerNo, "爱库存", method);
            string Result = "";
            string bodyData = "";
            if (isGet)
            {
                if (requests != null && requests.Count > 0)
                {
                    foreach (var item in requests)
                    {
                        builder.AppendFormat("{0}={1}&", item.Key, System.Web.HttpUtility.UrlEncode(item.Value.ToString()));
                    }
                    builder.Length--;
                }
                // In GET mode the whole encoded query string is handed to the helper as its second
                // argument.
                Result = Torvoza.Kingshop.Commons.Common.GetHttpResponse(URL, builder.ToString(), 10000, null, "UTF-8");
            }
            else
            {
                // Every entry except "body" is URL-encoded into the query string, and the "body"
                // value becomes the raw JSON payload.
                foreach (var item in requests)
                {
                    if (item.Key != "body")
                    {
                        builder.AppendFormat("{0}={1}&", item.Key, System.Web.HttpUtility.UrlEncode(item.Value.ToString()));
                    }
                    else
                    {
                        bodyData = item.Value.ToString();
                    }
                }
                // Strips the trailing '&' only when something was appended, and the '?' is added
                // only for a non-empty query.
                if (builder.Length > 0)
                    builder.Length--;
                Result = Torvoza.Kingshop.Commons.Common.PostHttpResponse(URL + (builder.Length > 0 ? "?" + builder.ToString() : ""), bodyData, 10000, "application/json", null, "UTF-8");
            }

            // Only when the IsApiLog setting converts to true. The log holds the query (with sign,
            // without secret), the payload and the raw response.
            if (CustomConvert.ToBool<string>(Torvoza.Kingshop.Commons.Common.GetSettingsValue(ConfigSettingsEnums.IsApiLog)))
            {
                Torvoza.Common.Dal.Log.Instance.SaveLog("爱库存-" + method, builder.ToString() + Environment.NewLine + bodyData + Environment.NewLine + Result);
            }
            return Result;
        }


        /// <summary>
        /// Same algorithm as ApiClient.GetSign, but it takes object values, which Append writes
        /// through their ToString. CallApi has already serialized lists into JSON strings, so the
        /// hashed text is the same for equal string values.
        /// </summary>
        public static string GetSign(IDictionary<string, object> data)
        {
            StringBuilder sb = new StringBuilder();
            IDictionary<string, object> paramsNew = new SortedDictionary<string, object>(data);
            IEnumerator<KeyValuePair<string, object>> dem = paramsNew.GetEnumerator();
            while (dem.MoveNext())
            {
                string key = dem.Current.Key;
                object value = dem.Current.Value;
                if (!string.IsNullOrEmpty(key))
                {
                    sb.Append(key).Append("=").Append(value).Append("&");
                }
            }
            // Drops the final '&' before hashing.
            sb.Length--;

            var cryptography = System.Security.Cryptography.SHA1.Create();
            byte[] signBytes = cryptography.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
            StringBuilder sub = new StringBuilder();
            for (int i = 0; i < signBytes.Length; i++)
            {
                // Pads single-digit hex so every byte contributes two characters, for a
                // 40-character SHA-1 result.
                string hex = signBytes[i].ToString("x");
                if (hex.Length == 1)
                {
                    sub.Append("0");
                }
                sub.Append(hex);
            }
            return sub.ToString();

        }


        /// <summary>
        /// 查询订单列表
        /// </summary>
        /// <returns></returns>
        public OrderListResultModel GetOrderList(DateTime startDate, DateTime endDate, int page, int page_size,string queryType= "0",string status= "4")
        {
            // Both dates are sent as "yyyy-MM-dd HH:mm:ss" text and the paging numbers as strings.
            // status and queryType are passed through unchanged with their defaults. The JSON
            // reply is deserialized into OrderListResultModel.
            string method = "aikucun.delivery.trade.order.search";
            IDictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("startDate", startDate.ToString("yyyy-MM-dd HH:mm:ss"));
            dic.Add("endDate", endDate.ToString("yyyy-MM-dd HH:mm:ss"));
            dic.Add("status", status);
            dic.Add("queryType", queryType);
            dic.Add("pageNo", page.ToString());
            dic.Add("pageSize", page_size.ToString());
            string result = CallApi(method, dic);

            OrderListResultModel ret = CustomConvert.JsonToAnonymousType(result, new OrderListResultModel());
            return ret;
        }

        /// <summary>
        /// Identical parameters and result model to GetOrderList; only the operation name differs.
        /// </summary>
        public OrderListResultModel GetOrderList_V2(DateTime startDate, DateTime endDate, int page, int page_size, string queryType = "0", string status = "4")
        {
            string method = "aikucun.delivery.trade.order.list.v2";
            IDictionary<string, object> dic = new Dictionary<string, object>();
            dic.Add("startDate", startDate.ToString("yyyy-MM-dd HH:mm:ss"));
            dic.Add("endDate", endDate.ToString("yyyy-MM-dd HH:mm:ss"));
            dic.Add("status", status);
            dic.Add("queryType", queryType);
            dic.Add("pageNo", page.ToString());
            dic.Add("pageSize", page_size.ToString());
            string result = CallApi(method, dic);

            OrderListResultModel ret = CustomConvert.JsonToAnonymousType(result, new OrderListResultModel());
            return ret;
        }

        /// <summary>
        /// A reply whose success is true maps to Code 1. Anything else maps to Code -1 and saves
        /// the raw reply to the log. Msg copies the reply's message in both cases.
        /// </summary>
        public ApiResult Delivery(string adOrderId, List<string> eOrderGoodsIDs, string logisticsCode, string logisticsNo, int isSplit = 0, string warehouseCode = "")
        {
            string jsonResult = DeliveryApi(adOrderId, eOrderGoodsIDs, logisticsCode, logisticsNo, isSplit, warehouseCode);
            ApiResult retR = new ApiResult();
            // Only code, success, message and data are read from the reply, and a missing success
            // field leaves the default false.
            var ret = CustomConvert.JsonToAnonymousType(jsonResult, new { code = "", success = false, message = "", data = "" });
            if (ret.success)
            {
                retR.Code = 1;
            }
            else
            {
                Torvoza.Common.Dal.Log.Instance.SaveLog("爱库存-Delivery", jsonResult);
                retR.Code = -1;
            }
            retR.Msg = ret.message;
            return retR;
        }

        /// <summary>
        /// goodsNoList is sent as a JSON array inside the body and isSplit as a string.
        /// DeliverySend passes an empty list when the order is not split.
        /// </summary>
        public string DeliveryApi(string adOrderId, List<string> eOrderGoodsIDs, string logisticsCode, string logisticsNo, int isSplit, string warehouseCode = "")
        {
            string method = "aikucun.delivery.order.logistics.send";
            IDictionary<string, object> dic = new Dictionary<string, object> { { "adOrderId", adOrderId }, { "goodsNoList", eOrderGoodsIDs }, { "isSplit", isSplit.ToString() }, { "logisticsCode", logisticsCode }, { "logisticsNo", logisticsNo }, { "warehouseCode", warehouseCode } };
            string jsonResult = CallApi(method, dic);
            return jsonResult;
        }

        /// <summary>
        /// Same outcome mapping as Delivery, but each SKU entry carries a quantity.
        /// </summary>
        public ApiResult Delivery_V2(string adOrderId, List<Tuple<string,int>> eOrderGoodsIDs, string logisticsCode, string logisticsNo, int isSplit = 0, string warehouseCode = "")
        {
            string jsonResult = DeliveryApi_V2(adOrderId, eOrderGoodsIDs, logisticsCode, logisticsNo, isSplit, warehouseCode);
            ApiResult retR = new ApiResult();
            var ret = CustomConvert.JsonToAnonymousType(jsonResult, new { code = "", success = false, message = "", data = "" });
            if (ret.success)
            {
                retR.Code = 1;
            }
            else
            {
                Torvoza.Common.Dal.Log.Instance.SaveLog("爱库存-Delivery", jsonResult);
                retR.Code = -1;
            }
            retR.Msg = ret.message;
            return retR;
        }

        /// <summary>
        /// Each tuple becomes {skuOderNo, skuQuantity} in the skuOrderList array. For example,
        /// ("S1", 2) is sent as {"skuOderNo":"S1","skuQuantity":2}.
        /// </summary>
        public string DeliveryApi_V2(string orderNo, List<Tuple<string, int>> eOrderGoodsIDs, string logisticsCode, string logisticsNo, int isSplit, string warehouseCode = "")
        {
            var lstSkuInfo = new List<object>();
            eOrderGoodsIDs.ForEach(x => lstSkuInfo.Add(new { skuOderNo = x.Item1, skuQuantity = x.Item2 }));
            string method = "aikucun.delivery.order.logistics.send.v2";
            IDictionary<string, object> dic = new Dictionary<string, object> { { "orderNo", orderNo }, { "skuOrderList", lstSkuInfo }, { "isSplit", isSplit.ToString() }, { "logisticsCode", logisticsCode }, { "logisticsNo", logisticsNo }, { "warehouseCode", warehouseCode } };
            string jsonResult = CallApi(method, dic);
            return jsonResult;
        }

        public string GetGoodsList(int page, int pageSize, DateTime startDate, DateTime endDate)
        {
            string method = "aikucun.item.sku.list";
            // pageIndex and pageSize go into the JSON as numbers, unlike the string paging values
            // in the order queries. The raw reply is returned.
            IDictionary<string, object> dic = new Dictionary<string, object> { { "pageIndex", page },{ "pageSize", pageSize},{ "updateStartTime", startDate.ToString("yyyy-MM-dd HH:mm:ss") },{ "updateEndTime", endDate.ToString("yyyy-MM-dd HH:mm:ss") } };          
            string jsonResult = CallApi(method, dic);
            return jsonResult;
        }

        /// <summary>
        /// searchType selects the body key: 1 for skuIdList, 2 for merSkuCodeList and 3 for
        /// barcodeList. The whole idList is sent under that key.
        /// </summary>
        public string GetGoodsById(int searchType, List<string> idList)
        {
            string method = "aikucun.item.sku.query";
            string searchParamName = string.Empty;
            // Any other searchType leaves the key as an empty string.
            if (searchType == 1)
                searchParamName = "skuIdList";
            else if (searchType == 2)
                searchParamName = "merSkuCodeList";
            else if (searchType == 3)
                searchParamName = "barcodeList";
            IDictionary<string, object> dic = new Dictionary<string, object> { { searchParamName, idList } };
            string jsonResult = CallApi(method, dic);
            return jsonResult;
        }

        /// <summary>
        /// Wraps each SKU ID as {skuId} inside a skuInfos array and returns the raw reply.
        /// </summary>
        public string GetGoodsStock(List<string> lstSkuID)
        {
            string method = "aikucun.stocks.query";
            var lstSkuInfo = new List<object>();
            lstSkuID.ForEach(x => lstSkuInfo.Add(new { skuId = x }));
            IDictionary<string, object> dic = new Dictionary<string, object> { { "skuInfos" , lstSkuInfo} };
            string jsonResult = CallApi(method, dic);
            return jsonResult;
        }

        /// <summary>
        /// Each tuple becomes {skuId, operStockNum}. updateType is sent as operType, a number, and
        /// its meaning is left to the server.
        /// </summary>
        public string UpdateSkuStock(int updateType,List<Tuple<string,int>> skuInfos)
        {
            string method = "aikucun.stocks.update";
            var lstSkuInfo = new List<object>();
            skuInfos.ForEach(x => lstSkuInfo.Add(new { skuId = x.Item1 , operStockNum=x.Item2 }));
            // A new GUID is made on every call, so repeating a call sends a different requestId.
            IDictionary<string, object> dic = new Dictionary<string, object> { { "operType", updateType }, {"requestId" ,Guid.NewGuid().ToString() }, { "skuInfos", lstSkuInfo } };
            string jsonResult = CallApi(method, dic);
            return jsonResult;
        }


        /// <summary>
        /// 获取物流公司的面单额度
        /// </summary>
        /// <returns></returns>
        public GetEbillSubscribesResponse GetEbillSubscribes(string cpCode, bool needUsage,string brandCode)
        {
            // Only logisticsCode is sent. CallApi routes this operation's JSON into the "query"
            // entry rather than the body.
            string method = "mengxiang.logistics.lews.waybillServiceApply";
            IDictionary<string, object> dic = new Dictionary<string, object> { { "logisticsCode", cpCode } };
            var jsonStr = CallApi(method, dic);

            GetEbillSubscribesResponse ret = CustomConvert.JsonToAnonymousType(jsonStr, new GetEbillSubscribesResponse());
            return ret;
        }

        /// <summary>
        /// jsonVal is posted and signed exactly as the caller built it. The reply is parsed into
        /// createEbillOrdersResponse.
        /// </summary>
        public createEbillOrdersResponse GetWaybillByAiKuCun(string jsonVal)
        {
            string method = "mengxiang.logistics.lews.getLogisticsNo";
            var jsonStr = CallApi(method, null,false, jsonVal);

            createEbillOrdersResponse ret = CustomConvert.JsonToAnonymousType(jsonStr, new createEbillOrdersResponse());
            return ret;
        }

        public getPrintInfoResponse GetPrintInfoByAiKuCun(string logisticsCode, string logisticsNo)
        {
            string method = "mengxiang.logistics.lews.getPrintInfo";
            IDictionary<string, object> dic = new Dictionary<string, object> { { "logisticsCode", logisticsCode }, { "logisticsNo", logisticsNo } };
            Newtonsoft.Json.JsonSerializerSettings setting = new Newtonsoft.Json.JsonSerializerSettings();
            setting.ContractResolver = new PropertySortResolver();
            // Builds {"logisticsOrders":[{"logisticsCode":…,"logisticsNo":…}]} with
            // PropertySortResolver. This string, not the dictionary above, is what CallApi sends
            // and signs.
            string jsonVal = Newtonsoft.Json.JsonConvert.SerializeObject(new { logisticsOrders = new[] { new { logisticsCode, logisticsNo } } }, setting);
            var ret = CallApi(method, null, false, jsonVal);
            getPrintInfoResponse rep = CustomConvert.JsonToAnonymousType(ret, new getPrintInfoResponse());
            return rep;
        }

        /// <summary>
        /// Both values go into the JSON body and the reply is parsed into cancelEbillOrderResponse.
        /// </summary>
        public cancelEbillOrderResponse CancelWayBillByAiKuCun(string logisticsCode, string logisticsNo)
        {
            string method = "mengxiang.logistics.lews.logisticsNoCancel";
            IDictionary<string, object> dic = new Dictionary<string, object> { { "logisticsCode", logisticsCode }, { "logisticsNo", logisticsNo } };
            var jsonStr = CallApi(method, dic);

            cancelEbillOrderResponse ret = CustomConvert.JsonToAnonymousType(jsonStr, new cancelEbillOrderResponse());
            return ret;
        }

    }
}
