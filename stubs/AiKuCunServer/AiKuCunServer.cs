// 替身（stand-in）：爱库存开放平台。
// 本机 127.0.0.1 上的 HTTP 服务，状态保存在一个 JSON 存储文件中，每次变更后写回。
// 校验每个请求的签名（应用密钥取自存储，规则同 ApiClient2.GetSign），并完成插件调用的各接口：
// 新接口按 interfaceName（任意路径），旧接口按 /api/v2/... 路径。
// 存储：{ "apps": { "<appid>": { "secret", "skus", "orders", "activities", "netSites", "waybills", "nextWaybillNo" } } }
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AiKuCunServer
{
    public class AiKuCunServer
    {
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _storePath;
        private readonly JObject _store;

        public string Url { get; private set; }

        private AiKuCunServer(int port, string storePath)
        {
            _storePath = storePath;
            _store = JObject.Parse(File.ReadAllText(storePath));
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
        }

        /// <summary>
        /// 启动服务，端口为 0 时取一个空闲端口
        /// </summary>
        public static AiKuCunServer Start(int port, string storePath)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            var server = new AiKuCunServer(port, storePath);
            server._listener.Start();
            new Thread(server.Serve) { IsBackground = true }.Start();
            return server;
        }

        public void Stop()
        {
            _listener.Stop();
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("用法: AiKuCunServer <端口> <存储文件.json>");
                return;
            }
            var server = Start(int.Parse(args[0]), args[1]);
            Console.WriteLine("爱库存开放平台替身已启动: " + server.Url);
            Thread.Sleep(Timeout.Infinite);
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string answer;
                try
                {
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    lock (_store)
                    {
                        answer = Handle(context.Request.Url.AbsolutePath, HttpUtility.ParseQueryString(context.Request.Url.Query, Encoding.UTF8), body).ToString(Formatting.None);
                    }
                }
                catch (Exception ex)
                {
                    answer = Error("50000", ex.Message).ToString(Formatting.None);
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        #region 请求处理

        private JObject Handle(string path, System.Collections.Specialized.NameValueCollection query, string body)
        {
            var parameters = query.AllKeys.Where(k => k != null).ToDictionary(k => k, k => query[k]);
            if (body.Length > 0)
            {
                parameters["body"] = body;
            }
            string appid = parameters.ContainsKey("appid") ? parameters["appid"] : "";
            var app = _store["apps"]?[appid] as JObject;
            if (app == null)
            {
                return Error("40001", "appid不存在");
            }
            string sign = parameters.ContainsKey("sign") ? parameters["sign"] : "";
            parameters.Remove("sign");
            parameters["appsecret"] = (string)app["secret"];
            if (sign != Sign(parameters))
            {
                return Error("40002", "签名错误");
            }

            if (path.EndsWith("/api/v2/activity/list")) return Ok(new JArray(Items(app, "activities").Where(a => (string)a["status"] == query["status"]).Select(a => Without(a, "orders"))));
            if (path.EndsWith("/api/v2/order/listall")) return ActivityOrders(app, query);
            if (path.EndsWith("/api/v2/invoice/upload")) return InvoiceUpload(app, body);

            JObject request = JObject.Parse(query["query"] ?? (body.Length > 0 ? body : "{}"));
            switch (query["interfaceName"])
            {
                case "aikucun.stocks.update": return UpdateStocks(app, request);
                case "aikucun.stocks.query": return QueryStocks(app, request);
                case "aikucun.item.sku.list": return SkuList(app, request);
                case "aikucun.item.sku.query": return SkuQuery(app, request);
                case "aikucun.delivery.trade.order.search":
                case "aikucun.delivery.trade.order.list.v2": return OrderList(app, request);
                case "aikucun.delivery.order.logistics.send": return Send(app, "adOrderId", (string)request["adOrderId"], request, request["goodsNoList"]?.Select(g => (string)g));
                case "aikucun.delivery.order.logistics.send.v2": return Send(app, "orderNo", (string)request["orderNo"], request, request["skuOrderList"]?.Select(s => (string)s["skuOderNo"]));
                case "mengxiang.logistics.lews.waybillServiceApply": return Lews(new JArray(Items(app, "netSites").Where(n => (string)n["logisticsCode"] == (string)request["logisticsCode"])));
                case "mengxiang.logistics.lews.getLogisticsNo": return GetLogisticsNo(app, request);
                case "mengxiang.logistics.lews.getPrintInfo": return GetPrintInfo(app, request);
                case "mengxiang.logistics.lews.logisticsNoCancel": return CancelLogisticsNo(app, request);
            }
            return Error("40004", "接口不存在: " + query["interfaceName"]);
        }

        private static string Sign(IDictionary<string, string> parameters)
        {
            string text = string.Join("&", parameters.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value));
            return string.Concat(SHA1.HashData(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        private static JObject Ok(JToken data)
        {
            return new JObject { ["code"] = "0", ["success"] = true, ["message"] = "成功", ["data"] = data };
        }

        private static JObject Lews(JToken data)
        {
            return new JObject { ["code"] = "00000", ["success"] = true, ["message"] = "成功", ["data"] = data };
        }

        private static JObject Error(string code, string message)
        {
            return new JObject { ["code"] = code, ["success"] = false, ["message"] = message };
        }

        private static IEnumerable<JObject> Items(JObject app, string name)
        {
            return (app[name] as JArray ?? new JArray()).Cast<JObject>();
        }

        private static JObject Without(JObject item, string name)
        {
            var copy = (JObject)item.DeepClone();
            copy.Remove(name);
            return copy;
        }

        private static DateTime Time(JToken value)
        {
            return DateTime.Parse((string)value);
        }

        private void Save()
        {
            File.WriteAllText(_storePath, _store.ToString(Formatting.Indented));
        }

        #endregion

        #region 商品与库存

        private static JObject FindSku(JObject app, string skuId)
        {
            return Items(app, "skus").FirstOrDefault(s => (string)s["skuId"] == skuId);
        }

        /// <summary>
        /// operType 0：按给定数量覆盖库存；未知 SKU 逐个返回失败
        /// </summary>
        private JObject UpdateStocks(JObject app, JObject request)
        {
            if ((int)request["operType"] != 0)
            {
                return Error("10001", "不支持的库存操作类型");
            }
            var results = new JArray();
            foreach (var info in request["skuInfos"])
            {
                var sku = FindSku(app, (string)info["skuId"]);
                if (sku != null)
                {
                    sku["stock"] = (int)info["operStockNum"];
                    sku["updateTime"] = DateTime.Now.ToString(TimeFormat);
                }
                results.Add(new JObject
                {
                    ["resultType"] = sku == null ? 1 : 0,
                    ["skuId"] = (string)info["skuId"],
                    ["barcode"] = sku?["barCode"],
                    ["resultDesc"] = sku == null ? "SKU不存在" : "成功"
                });
            }
            Save();
            return Ok(new JObject { ["skuInfos"] = results });
        }

        /// <summary>
        /// 查询的 SKU 都不存在时返回错误
        /// </summary>
        private static JObject QueryStocks(JObject app, JObject request)
        {
            var skus = request["skuInfos"].Select(i => FindSku(app, (string)i["skuId"])).Where(s => s != null).ToList();
            if (skus.Count == 0)
            {
                return Error("10002", "SKU不存在");
            }
            return Ok(new JObject
            {
                ["skuInfos"] = new JArray(skus.Select(s => new JObject
                {
                    ["skuId"] = s["skuId"],
                    ["leftStoreNum"] = s["stock"],
                    ["preDeductStoreNum"] = ((int?)s["preDeductStoreNum"] ?? 0).ToString(),
                    ["skuStatus"] = (bool)s["enable"] ? "1" : "0",
                    ["storeStatus"] = (int)s["stock"] > 0 ? "1" : "0"
                }))
            });
        }

        /// <summary>
        /// 按更新时间 [开始, 结束) 分页
        /// </summary>
        private static JObject SkuList(JObject app, JObject request)
        {
            DateTime start = Time(request["updateStartTime"]), end = Time(request["updateEndTime"]);
            int page = (int)request["pageIndex"], size = (int)request["pageSize"];
            var skus = Items(app, "skus").Where(s => Time(s["updateTime"]) >= start && Time(s["updateTime"]) < end).OrderBy(s => Time(s["updateTime"])).ThenBy(s => (long)s["skuId"]).ToList();
            return Ok(new JObject { ["total"] = skus.Count, ["skuList"] = new JArray(skus.Skip((page - 1) * size).Take(size)) });
        }

        /// <summary>
        /// 按 SKU、商家编码或条码查询，都不存在时返回错误
        /// </summary>
        private static JObject SkuQuery(JObject app, JObject request)
        {
            var keys = new Dictionary<string, string> { { "skuIdList", "skuId" }, { "merSkuCodeList", "itemCode" }, { "barcodeList", "barCode" } };
            var pair = keys.FirstOrDefault(k => request[k.Key] != null);
            if (pair.Key == null)
            {
                return Error("10003", "缺少查询条件");
            }
            var wanted = request[pair.Key].Select(v => (string)v).ToList();
            var skus = Items(app, "skus").Where(s => wanted.Contains((string)s[pair.Value])).ToList();
            return skus.Count == 0 ? Error("10002", "SKU不存在") : Ok(new JArray(skus));
        }

        #endregion

        #region 订单与发货

        /// <summary>
        /// 按下单时间 [开始, 结束) 与状态分页；状态 4 为待发货（订单状态 2 待发货、8 已付款）
        /// </summary>
        private static JObject OrderList(JObject app, JObject request)
        {
            DateTime start = Time(request["startDate"]), end = Time(request["endDate"]);
            int page = (int)request["pageNo"], size = (int)request["pageSize"];
            string status = (string)request["status"];
            var orders = Items(app, "orders").Where(o => Time(o["createTime"]) >= start && Time(o["createTime"]) < end &&
                (status == "4" ? new[] { "2", "8" }.Contains((string)o["status"]) : (string)o["status"] == status)).ToList();
            int totalPage = (orders.Count + size - 1) / size;
            return Ok(new JObject
            {
                ["totalRecord"] = orders.Count,
                ["totalPage"] = totalPage,
                ["hasNext"] = page < totalPage,
                ["orderList"] = new JArray(orders.Skip((page - 1) * size).Take(size).Select(o => Without(o, "shipments")))
            });
        }

        /// <summary>
        /// 发货：记录物流公司、单号和发出的明细（明细号为 goodsNo，无则 skuOrderNo）；整单或明细全部发出后状态为 5 已揽件
        /// </summary>
        private JObject Send(JObject app, string key, string orderNo, JObject request, IEnumerable<string> splitLines)
        {
            var order = Items(app, "orders").FirstOrDefault(o => (string)o[key] == orderNo);
            if (order == null)
            {
                return Error("20001", "订单不存在: " + orderNo);
            }
            if (string.IsNullOrEmpty((string)request["logisticsCode"]) || string.IsNullOrEmpty((string)request["logisticsNo"]))
            {
                return Error("20002", "物流公司编码和物流单号不能为空");
            }
            Func<JToken, string> lineId = g => string.IsNullOrEmpty((string)g["goodsNo"]) ? (string)g["skuOrderNo"] : (string)g["goodsNo"];
            var goods = order["goodsList"].Select(lineId).ToList();
            var lines = (string)request["isSplit"] == "1" ? (splitLines ?? new string[0]).ToList() : goods;
            var unknown = lines.Where(l => !goods.Contains(l)).ToList();
            if (lines.Count == 0 || unknown.Count > 0)
            {
                return Error("20003", "订单明细不存在: " + string.Join(",", unknown));
            }
            var shipments = order["shipments"] as JArray ?? (JArray)(order["shipments"] = new JArray());
            shipments.Add(new JObject { ["logisticsCode"] = request["logisticsCode"], ["logisticsNo"] = request["logisticsNo"], ["lines"] = new JArray(lines) });
            if (goods.All(g => shipments.SelectMany(s => s["lines"]).Any(l => (string)l == g)))
            {
                order["status"] = 5;
            }
            Save();
            return Ok("");
        }

        /// <summary>
        /// 旧接口：活动的订单分页，活动不存在时为空
        /// </summary>
        private static JObject ActivityOrders(JObject app, System.Collections.Specialized.NameValueCollection query)
        {
            var activity = Items(app, "activities").FirstOrDefault(a => (string)a["activityid"] == query["activityid"]);
            var orders = activity?["orders"] as JArray ?? new JArray();
            int page = int.Parse(query["page"]), size = int.Parse(query["pagesize"]);
            return Ok(new JObject { ["total"] = orders.Count, ["list"] = new JArray(orders.Skip((page - 1) * size).Take(size)) });
        }

        /// <summary>
        /// 旧接口：发货单上传，正文 [{ "adorderid", "logisticscompany", "logisticsno" }]，记录到对应订单
        /// </summary>
        private JObject InvoiceUpload(JObject app, string body)
        {
            var items = JArray.Parse(body);
            var orders = Items(app, "activities").SelectMany(a => (a["orders"] as JArray ?? new JArray()).Cast<JObject>()).ToList();
            var unknown = items.Select(i => (string)i["adorderid"]).Where(id => !orders.Any(o => (string)o["adorderid"] == id)).ToList();
            if (unknown.Count > 0)
            {
                return Error("20001", "订单不存在: " + string.Join(",", unknown));
            }
            foreach (var item in items)
            {
                orders.First(o => (string)o["adorderid"] == (string)item["adorderid"])["invoice"] = item;
            }
            Save();
            return Ok(items.Count);
        }

        #endregion

        #region 电子面单

        /// <summary>
        /// 发放新的面单号；应用没有该物流公司网点时返回错误
        /// </summary>
        private JObject GetLogisticsNo(JObject app, JObject request)
        {
            var vo = request["wlbBusiVo"];
            string cp = (string)vo["logisticsInterface"];
            if (!Items(app, "netSites").Any(n => (string)n["logisticsCode"] == cp))
            {
                return Error("A0401", "未开通物流公司[" + cp + "]的电子面单服务");
            }
            var waybills = app["waybills"] as JArray ?? (JArray)(app["waybills"] = new JArray());
            var issued = new JArray();
            foreach (var param in vo["paramList"])
            {
                long next = (long?)app["nextWaybillNo"] ?? 1;
                app["nextWaybillNo"] = next + 1;
                string number = cp.ToUpper() + (100000000 + next);
                waybills.Add(new JObject
                {
                    ["logisticsCode"] = cp,
                    ["logisticsNo"] = number,
                    ["tradeNo"] = param["tradeNo"],
                    ["packId"] = param["logisticsCode"],
                    ["templateCode"] = vo["templateCode"],
                    ["senderInfo"] = vo["senderInfo"],
                    ["receiverInfo"] = param["receiverInfo"],
                    ["cancelled"] = false
                });
                issued.Add(new JObject { ["logisticsCode"] = cp, ["orderId"] = param["tradeNo"], ["packId"] = param["logisticsCode"], ["logisticsNo"] = number });
            }
            Save();
            return Lews(new JObject { ["logisticsNoInfoList"] = issued, ["errorInfoList"] = new JArray() });
        }

        private static JObject FindWaybill(JObject app, JToken logisticsCode, JToken logisticsNo)
        {
            return Items(app, "waybills").FirstOrDefault(w => (string)w["logisticsCode"] == (string)logisticsCode && (string)w["logisticsNo"] == (string)logisticsNo);
        }

        /// <summary>
        /// 已发放面单的打印数据，由申请时的发件人、收件人生成
        /// </summary>
        private static JObject GetPrintInfo(JObject app, JObject request)
        {
            var list = new JArray();
            foreach (var item in request["logisticsOrders"])
            {
                var waybill = FindWaybill(app, item["logisticsCode"], item["logisticsNo"]);
                if (waybill == null || (bool)waybill["cancelled"])
                {
                    return Error("B0001", "面单号不存在: " + item["logisticsNo"]);
                }
                var print = new JObject
                {
                    ["templateCode"] = waybill["templateCode"],
                    ["logisticsCode"] = waybill["logisticsCode"],
                    ["logisticsNo"] = waybill["logisticsNo"],
                    ["sender"] = waybill["senderInfo"],
                    ["receiver"] = waybill["receiverInfo"]
                };
                list.Add(new JObject { ["orderId"] = waybill["tradeNo"], ["logisticsNo"] = waybill["logisticsNo"], ["mxEctData"] = print.ToString(Formatting.None) });
            }
            return Lews(new JObject { ["printInfoList"] = list, ["errorInfoList"] = new JArray() });
        }

        private JObject CancelLogisticsNo(JObject app, JObject request)
        {
            var waybill = FindWaybill(app, request["logisticsCode"], request["logisticsNo"]);
            if (waybill == null || (bool)waybill["cancelled"])
            {
                return Error("B0001", "面单号不存在或已取消: " + request["logisticsNo"]);
            }
            waybill["cancelled"] = true;
            Save();
            return Lews(new JObject { ["success"] = true });
        }

        #endregion
    }
}
