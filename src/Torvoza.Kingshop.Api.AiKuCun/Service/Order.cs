/*
 * Downloads AiKuCun platform orders for one shop and stores them as retail orders. Download first
 * runs the same date range through DownloadByOldApi, then through the newer list call. Each path
 * walks the range in one-day windows and pages through results 50 at a time while the response
 * reports hasNext. Every OrderModel is converted with TransToEntity and staged under a GUID for
 * that run, and the staged rows are saved for the shop only when at least one order came back. The
 * API settings and client are built lazily from KSCustomer_ID and dropped whenever it changes, so
 * one instance can serve several shops in turn.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Torvoza.Kingshop.Api.Interface;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.Entity;
using Torvoza.Kingshop.NewDal;
using Torvoza.Kingshop.Dal.KSCustomer;
using Torvoza.Kingshop.SafeController;
using Torvoza.Core;
using Newtonsoft.Json.Linq;

namespace Torvoza.Kingshop.Api.AiKuCun
{
    /// <summary>
    /// KSCustomer_ID must be set before Download, because apiInfo, the client and every converted
    /// order take the shop from it.
    /// </summary>
    public class Order : BaseOrder
    {
        /// <summary>
        /// Shared by both download paths: InsertTempByEntity stages each converted order under a
        /// run GUID, and SaveByTemp then saves that staged set for the shop.
        /// </summary>
        Torvoza.Kingshop.Dal.KS2_RetailOrderProcess _orderProcess = new Dal.KS2_RetailOrderProcess();
        /// <summary>
        /// Null means not loaded yet; the apiInfo getter fills it on first use and the
        /// KSCustomer_ID setter clears it.
        /// </summary>
        private Torvoza.Kingshop.Api.Interface.ApiInfo _apiInfo = null;
        /// <summary>
        /// Loaded once per shop from Common().GetApiInfo with the current KSCustomer_ID.
        /// TransOrderToEntity takes the stored PlatformID from here, not from the PlatformID
        /// property.
        /// </summary>
        private Torvoza.Kingshop.Api.Interface.ApiInfo apiInfo
        {
            get
            {
                if (_apiInfo == null)
                {
                    _apiInfo = new Torvoza.Kingshop.Api.Common.Common().GetApiInfo(this.KSCustomer_ID);
                }
                return _apiInfo;
            }
        }
        /// <summary>
        /// Built from apiInfo on first use. The KSCustomer_ID setter nulls it together with
        /// _apiInfo, so after a shop change the next call builds a client for the new shop instead
        /// of reusing the old one.
        /// </summary>
        private ApiClient2 _apiClient = null;
        /// <summary>
        /// 客户ID（更换店铺时重新获取接口信息）
        /// </summary>
        public override string KSCustomer_ID { get { return base.KSCustomer_ID; } set { base.KSCustomer_ID = value; _apiInfo = null; _apiClient = null; } }
        private ApiClient2 apiClient
        {
            get { if (_apiClient == null) _apiClient = new ApiClient2(apiInfo); return _apiClient; }
        }

        #region BaseOrder成员

        /// <summary>
        /// Fixed at 30 for this platform; the setter discards any assigned value.
        /// </summary>
        public override int PlatformID
        {
            get
            {
                return 30;
            }
            set
            {
            }
        }

        /// <summary>
        /// Both bounds are optional. With neither, the range is the day ending now (start = now
        /// minus 1 day, end = start plus 1 day). With only a start, the range is the day after that
        /// start.
        /// </summary>
        public override void Download(DateTime? startTime, DateTime? endTime, string status = null)
        {
            if (!startTime.HasValue)
            {
                startTime = DateTime.Now.AddDays(-1);
            }
            if (!endTime.HasValue)
            {
                endTime = startTime.Value.AddDays(1);
            }

            // Runs the older list call over the same range first. It catches and logs its own
            // errors, so a failure there does not stop the newer call below. It also stages under
            // its own GUID, so the two runs are saved separately.
            DownloadByOldApi(startTime, endTime);

            // Groups this run's staged orders so that SaveByTemp saves exactly them.
            var temp_strGUID = Guid.NewGuid().ToString();
            var sbLog = new System.Text.StringBuilder();
            sbLog.AppendLine(String.Format("[{0}]开始下载店铺[{1}]爱库存平台订单", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), this.KSCustomer_ID));
            #region 过程
            try
            {
                Log.Instance.SaveLog("爱库存:下载订单", sbLog.ToString());

                int count = 0;
                // Walks the range one day at a time. For a start of day 1 10:00 and an end of day
                // 2 22:00, the windows are day 1 10:00 to day 2 10:00 and then day 2 10:00 to day
                // 2 22:00. After that the start passes the end and the loop stops.
                while ((endTime.Value - startTime.Value).TotalDays > 0)
                {
                    var dtimeOrderStart = startTime.Value;
                    var dTimeOrderEnd = endTime.Value;
                    // Clamps the window end to one day after its start, so each request covers at
                    // most 24 hours; the last window may be shorter.
                    if (dtimeOrderStart.AddDays(1) < dTimeOrderEnd)
                    {
                        dTimeOrderEnd = dtimeOrderStart.AddDays(1);
                    }
                    bool hasNext = false;
                    int iPage = 1;
                    OrderListResultModel retOrder;
                    do
                    {
                        // Pages count from 1 with 50 orders per page.
                        retOrder = apiClient.GetOrderList_V2(dtimeOrderStart, dTimeOrderEnd, iPage, 50, "0", "4");
                        // A failed call is logged and thrown. The catch below logs it and
                        // SaveByTemp is skipped, so nothing staged in this run is saved, even
                        // orders from earlier days.
                        if (retOrder.success == false)
                        {
                            Log.Instance.SaveLog("爱库存:下载订单失败", Commons.CustomConvert.ToJson(retOrder));
                            throw new Exception(retOrder.message);
                        }
                        else if (retOrder?.data == null)
                        {
                            // Missing data ends paging for this day only; the outer loop still
                            // moves on to the next day.
                            break;
                        }
                        else
                        {
                            if (retOrder.data.orderList != null)
                            {
                                foreach (var item in retOrder.data.orderList)
                                {
                                    var retailOrder = TransToEntity(item);//转换订单数据

                                    _orderProcess.InsertTempByEntity(retailOrder, temp_strGUID);
                                }
                                // The count only gates the final save and the logged total.
                                count += retOrder.data.orderList.Count;//记录订单数量
                            }
                            // Paging follows hasNext alone.
                            hasNext = retOrder.data.hasNext;//判断是否分页
                            iPage++;
                        }
                    } while (hasNext);
                    // Advances the unclamped start, so the next window begins exactly one day
                    // after the previous one began.
                    startTime = startTime.Value.AddDays(1);
                }

                //保存订单
                if (count > 0)
                {
                    // Skipped when no orders arrived, so an empty run saves nothing.
                    _orderProcess.SaveByTemp(temp_strGUID, KSCustomer_ID);
                }

                Log.Instance.SaveLog("爱库存:下载订单", "成功下载订单数：" + count.ToString());
            }
            catch (Exception ex)
            {
                // Errors from the whole run are logged here rather than passed to the caller.
                Log.Instance.SaveLog("爱库存:下载订单出错(" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ")", "下载异常:" + ex.ToString());
            }
            #endregion
        }

        //老的下载订单方式
        private void DownloadByOldApi(DateTime? dteStartTime, DateTime? dteEndTime)
        {
            // Uses the same day-window and paging logic as Download, but calls GetOrderList. Both
            // bounds are read with .Value, so it relies on Download having filled them.
            DateTime? dtimeStart = dteStartTime;
            DateTime? dtimeEnd = dteEndTime;

            var temp_strGUID = Guid.NewGuid().ToString();
            var sbLog = new System.Text.StringBuilder();
            sbLog.AppendLine(String.Format("[{0}]开始下载店铺[{1}]爱库存平台订单(老接口)", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), this.KSCustomer_ID));
            #region 过程
            try
            {
                Log.Instance.SaveLog("爱库存(老接口):下载订单", sbLog.ToString());

                int count = 0;
                while ((dtimeEnd.Value - dtimeStart.Value).TotalDays > 0)
                {
                    var dtimeOrderStart = dtimeStart.Value;
                    var dTimeOrderEnd = dtimeEnd.Value;
                    if (dtimeOrderStart.AddDays(1) < dTimeOrderEnd)
                    {
                        dTimeOrderEnd = dtimeOrderStart.AddDays(1);
                    }
                    bool hasNext = false;
                    int iPage = 1;
                    OrderListResultModel retOrder;
                    do
                    {
                        // Same arguments as the newer call; only the client method differs.
                        retOrder = apiClient.GetOrderList(dtimeOrderStart, dTimeOrderEnd, iPage, 50, "0", "4");
                        if (retOrder.success == false)
                        {
                            Log.Instance.SaveLog("爱库存(老接口):下载订单失败", Commons.CustomConvert.ToJson(retOrder));
                            throw new Exception(retOrder.message);
                        }
                        else if (retOrder?.data == null)
                        {
                            break;
                        }
                        else
                        {
                            if (retOrder.data.orderList != null)
                            {
                                foreach (var item in retOrder.data.orderList)
                                {
                                    var retailOrder = TransToEntity(item);//转换订单数据
                                    _orderProcess.InsertTempByEntity(retailOrder, temp_strGUID);
                                }
                                count += retOrder.data.orderList.Count;//记录订单数量
                            }
                            hasNext = retOrder.data.hasNext;//判断是否分页
                            iPage++;
                        }
                    } while (hasNext);

                    // Advances by a whole day from the unclamped start, as in Download.
                    dtimeStart = dtimeStart.Value.AddDays(1);
                }

                //保存订单
                if (count > 0)
                {
                    _orderProcess.SaveByTemp(temp_strGUID, KSCustomer_ID);
                }

                Log.Instance.SaveLog("爱库存(老接口):下载订单", "成功下载订单数：" + count.ToString());
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("爱库存(老接口):下载订单出错(" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ")", "下载异常:" + ex.ToString());
            }
            #endregion
        }

        /// <summary>
        /// Used by both download paths. Builds the header first, then one goods row per goodsList
        /// entry, in list order. The entity's goods list is created only when at least one item
        /// exists, so an order with no goods keeps whatever the new entity holds.
        /// </summary>
        public Torvoza.Kingshop.Entity.KS2_RetailOrderInfo TransToEntity(OrderModel order)
        {
            Torvoza.Kingshop.Entity.KS2_RetailOrderInfo retailOrder = TransOrderToEntity(order);

            foreach (var item in order.goodsList)
            {
                Torvoza.Kingshop.Entity.KS2_RetailOrderGoodsInfo retailOrderGoods = TransOrderGoodsToEntity(item);

                if (retailOrder.KS2_RetailOrderGoods == null)
                {
                    retailOrder.KS2_RetailOrderGoods = new List<KS2_RetailOrderGoodsInfo>();
                }

                retailOrder.KS2_RetailOrderGoods.Add(retailOrderGoods);
            }

            return retailOrder;
        }
        private KS2_RetailOrderInfo TransOrderToEntity(OrderModel order)
        {
            KS2_RetailOrderInfo retailOrderEntity = new KS2_RetailOrderInfo();
            // An empty time stays null instead of being parsed; other values go through
            // ConvertService. paymentTime below follows the same rule.
            if (string.IsNullOrEmpty(order.createTime))
            {
                retailOrderEntity.RetailOrderDate = null;
            }
            else
            {
                retailOrderEntity.RetailOrderDate = ConvertService.ConvertToDateTime(order.createTime);
            }

            retailOrderEntity.PlatformID = apiInfo.PlatformID; //平台ID
            retailOrderEntity.EOrderID = order.orderNo;//订单号
            // status is an Int32 on the model, so it is passed to ConvertOrderStatusID as text;
            // for example, 2 becomes "2".
            retailOrderEntity.OrderStatusID = ConvertOrderStatusID(order.status.ToString());//订单状态
            retailOrderEntity.KSCustomer_ID = this.KSCustomer_ID;
            retailOrderEntity.PaymentAmount = ConvertService.ConvertToDecimal(order.realPayAmount); //付款金额 
            if (string.IsNullOrEmpty(order.paymentTime))
            {
                retailOrderEntity.PayTime = null;
            }
            else
            {
                retailOrderEntity.PayTime = ConvertService.ConvertToDateTime(order.paymentTime);
            }
            retailOrderEntity.BuyerNo = order.buyerId;//买家账号

            retailOrderEntity.OAID = order.oaid;
            retailOrderEntity.ActivityID = order.activityId;


            #region 将收货人信息放入订单中  对于母订单 订单id和收货人信息放到子订单中去。
            // A non-blank adOrderId replaces orderNo as the stored order number and switches the
            // address source to consigneeInfo. Otherwise receiverInfo is used and orderNo stays.
            if (!string.IsNullOrWhiteSpace(order.adOrderId))
            {
                retailOrderEntity.EOrderID = order.adOrderId;
                retailOrderEntity.ReceiverName = order.consigneeInfo.receiverName;//收货人姓名
                retailOrderEntity.ReceiverState = order.consigneeInfo.receiverProvince;//收货人所在省
                retailOrderEntity.ReceiverCity = order.consigneeInfo.receiverCity;//收货人所在市
                retailOrderEntity.ReceiverDistrict = order.consigneeInfo.receiverDistrict;//收货人所在区
                retailOrderEntity.ReceiverAddress = order.consigneeInfo.receiverAddress;//收货人地址
                retailOrderEntity.ReceiverMobile = order.consigneeInfo.receiverMobile;//收货人手机号
                // consigneeInfo carries only a mobile, so the phone column repeats it.
                retailOrderEntity.ReceiverPhone = order.consigneeInfo.receiverMobile;//收货人电话号码
            }
            else
            {
                // Province, city and district are copied as they are, whether or not encryptFlag
                // is set.
                retailOrderEntity.ReceiverState = order.receiverInfo.receiverProvince;
                retailOrderEntity.ReceiverCity = order.receiverInfo.receiverCity;
                retailOrderEntity.ReceiverDistrict = order.receiverInfo.receiverDistrict;

                // With encryptFlag set, each visible column gets the masked text, its Encrypt
                // column gets the plain-named field, and its StringIndex column gets the search
                // index. The phone trio mirrors the mobile trio.
                if (order.receiverInfo.encryptFlag)
                {
                    retailOrderEntity.ReceiverName = order.receiverInfo.receiverNameMask;
                    retailOrderEntity.ReceiverNameEncrypt = order.receiverInfo.receiverName;
                    retailOrderEntity.ReceiverNameStringIndex = order.receiverInfo.receiverNameSearchIndex;

                    retailOrderEntity.ReceiverAddress = order.receiverInfo.receiverDetailAddressMask;
                    retailOrderEntity.ReceiverAddressEncrypt = order.receiverInfo.receiverDetailAddress;
                    retailOrderEntity.ReceiverAddressStringIndex = order.receiverInfo.receiverDetailAddressSearchIndex;

                    retailOrderEntity.ReceiverMobile = order.receiverInfo.receiverMobileMask;
                    retailOrderEntity.ReceiverMobileEncrypt = order.receiverInfo.receiverMobile;
                    retailOrderEntity.ReceiverMobileStringIndex = order.receiverInfo.receiverMobileSearchIndex;

                    retailOrderEntity.ReceiverPhone = order.receiverInfo.receiverMobileMask;
                    retailOrderEntity.ReceiverPhoneEncrypt = order.receiverInfo.receiverMobile;
                    retailOrderEntity.ReceiverPhoneStringIndex = order.receiverInfo.receiverMobileSearchIndex;
                }
                else
                {
                    retailOrderEntity.ReceiverName = order.receiverInfo.receiverName;
                    retailOrderEntity.ReceiverAddress = order.receiverInfo.receiverDetailAddress;
                    retailOrderEntity.ReceiverMobile = order.receiverInfo.receiverMobile;
                    retailOrderEntity.ReceiverPhone = order.receiverInfo.receiverMobile;
                }
            }
            #endregion


            return retailOrderEntity;
        }
        /// <summary>
        /// Line id and quantity default to skuOrderNo and skuNum. A non-blank goodsNo overrides
        /// both with the trimmed goodsNo and goodsNum, so the pair always comes from the same
        /// source.
        /// </summary>
        private KS2_RetailOrderGoodsInfo TransOrderGoodsToEntity(GoodsModel item)
        {
            KS2_RetailOrderGoodsInfo retailOrderGoodsEntity = new KS2_RetailOrderGoodsInfo();

            retailOrderGoodsEntity.EOrderGoodsID = ConvertService.ConvertToString(item.skuOrderNo);//平台订单明细编号
            retailOrderGoodsEntity.Quantity = ConvertService.ConvertToInt(item.skuNum);

            if (!string.IsNullOrWhiteSpace(item.goodsNo))
            {
                retailOrderGoodsEntity.EOrderGoodsID = item.goodsNo.Trim();//平台订单明细编号
                retailOrderGoodsEntity.Quantity = ConvertService.ConvertToInt(item.goodsNum);
            }

            // Unit price is the line total divided by the quantity, with a zero quantity treated
            // as 1. For example, realPayAmount "99.00" with quantity 3 gives 33.00, and with
            // quantity 0 gives 99.00.
            retailOrderGoodsEntity.DiscountPrice = ConvertService.ConvertToDecimal(item.realPayAmount) / (retailOrderGoodsEntity.Quantity == 0 ? 1 : retailOrderGoodsEntity.Quantity);//成交单价(优惠单价(总实付/数量))
            // Discount is fixed at 1; the price already comes from the amount actually paid, and
            // TotalFee keeps the line total.
            retailOrderGoodsEntity.Discount = 1;//折扣
            retailOrderGoodsEntity.TotalFee = ConvertService.ConvertToDecimal(item.realPayAmount);//总价(明细实付)
            retailOrderGoodsEntity.WebGoodsName = item.goodsName;//平台商品名	

            retailOrderGoodsEntity.BrandID = item.brandId;//品牌ID
            retailOrderGoodsEntity.BrandName = item.brandName;//品牌名称
            retailOrderGoodsEntity.Kuanhao = item.itemCode;//款号
            retailOrderGoodsEntity.BarCode = item.barcode;//平台商品条码	
            retailOrderGoodsEntity.SkuID = item.skuId;//SKUID

            return retailOrderGoodsEntity;
        }


        /// <summary>
        /// Maps a raw JSON order in the older field layout to AiKuCunOrderInfo, keeping every value
        /// as a string. Receiver fields come from a nested delivery object and goods from a list
        /// array, so the JSON must carry both. goodsList starts empty, so an empty array yields an
        /// order with no goods. The amount is read from realSettlementpriceAmount.
        /// </summary>
        private Torvoza.Kingshop.Entity.AiKuCun.AiKuCunOrderInfo MapAsOrder(JToken jtOrder)
        {
            var order = new Torvoza.Kingshop.Entity.AiKuCun.AiKuCunOrderInfo();

            order.goodsList = new List<Torvoza.Kingshop.Entity.AiKuCun.AiKuCunGoodsInfo>();
            order.adorderid = ConvertService.ConvertToString(jtOrder["adorderid"]);
            order.amount = ConvertService.ConvertToString(jtOrder["realSettlementpriceAmount"]);
            order.count = ConvertService.ConvertToString(jtOrder["count"]);
            order.orderstatus = ConvertService.ConvertToString(jtOrder["orderstatus"]);
            order.logisticsstatus = ConvertService.ConvertToString(jtOrder["logisticsstatus"]);
            order.ordertime = ConvertService.ConvertToString(jtOrder["ordertime"]);
            order.paytime = ConvertService.ConvertToString(jtOrder["paytime"]);
            order.province = ConvertService.ConvertToString(jtOrder["delivery"]["province"]);
            order.city = ConvertService.ConvertToString(jtOrder["delivery"]["city"]);
            order.county = ConvertService.ConvertToString(jtOrder["delivery"]["county"]);
            order.receiver = ConvertService.ConvertToString(jtOrder["delivery"]["receiver"]);
            order.receiverTel = ConvertService.ConvertToString(jtOrder["delivery"]["receiverTel"]);
            order.receiverAddress = ConvertService.ConvertToString(jtOrder["delivery"]["receiverAddress"]);
            order.remark = ConvertService.ConvertToString(jtOrder["delivery"]["remark"]);
            foreach (var goods in jtOrder["list"])
            {
                var goodsInfo = new Torvoza.Kingshop.Entity.AiKuCun.AiKuCunGoodsInfo();
                goodsInfo.skuid = ConvertService.ConvertToString(goods["skuid"]);
                goodsInfo.barcode = ConvertService.ConvertToString(goods["barcode"]);
                goodsInfo.brandid = ConvertService.ConvertToString(goods["brandid"]);
                goodsInfo.brandname = ConvertService.ConvertToString(goods["brandname"]);
                goodsInfo.name = ConvertService.ConvertToString(goods["name"]);
                goodsInfo.size = ConvertService.ConvertToString(goods["size"]);
                goodsInfo.color = ConvertService.ConvertToString(goods["color"]);
                goodsInfo.kuanhao = ConvertService.ConvertToString(goods["kuanhao"]);
                goodsInfo.num = ConvertService.ConvertToString(goods["num"]);
                goodsInfo.realsettlementprice = ConvertService.ConvertToString(goods["realsettlementprice"]);
                order.goodsList.Add(goodsInfo);
            }
            return order;
        }
        #endregion
    }
}
