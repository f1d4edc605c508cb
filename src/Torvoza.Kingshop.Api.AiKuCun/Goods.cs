/*
 * Downloads the store's online SKU listings through the remote API, merges live stock counts into
 * them, and saves the result through the data-access classes. Listings come either by walking the
 * last two years of update times window by window and page by page, or by sending the requested
 * barcodes in batches of 30. Each SKU becomes one DataTable row, and a later copy of the same item
 * code and SKU id replaces the earlier one. GetOnlineQuantity then overwrites WebQuantity before
 * the save. The API info and client are built lazily for the current customer and dropped when
 * KSCustomer_ID changes.
 */
using System;
using System.Data;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Linq;
using Torvoza.Core;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.Api.Common;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.Entity;
using Torvoza.Kingshop.Api.Interface;
using Torvoza.Kingshop.Dal; 

namespace Torvoza.Kingshop.Api.AiKuCun
{
    public class Goods:IGoods
    {
        /// <summary>
        /// 客户ID（更换店铺时重新获取接口信息）
        /// </summary>
        public string KSCustomer_ID { get { return _KSCustomer_ID; } set { _KSCustomer_ID = value; _apiInfo = null; _apiClient = null; } }
        /// <summary>
        /// Backing field; set only through KSCustomer_ID so the cached API info and client are
        /// cleared along with it.
        /// </summary>
        private string _KSCustomer_ID;

        /// <summary>
        /// 线上商品下载对象，用于保存下载的商品
        /// </summary>
        private readonly KS2_OnlineGoods _dalKS2_OnlineGoods = new KS2_OnlineGoods();

        /// <summary>
        /// Data access for the goods-relate table; DownLoadGoodsRelate saves its whole table here
        /// under the current customer.
        /// </summary>
        private readonly KS2_OnlineGoodsRelate _dalKS2_OnlineGoodsRelate = new KS2_OnlineGoodsRelate();

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="ksCustomer_ID">客户ID</param>
        public Goods(string ksCustomer_ID)
        {
            // Goes through the property setter, so the API caches start empty and are built on
            // first use.
            this.KSCustomer_ID = ksCustomer_ID;
        }

        /// <summary>
        /// Cached API info for KSCustomer_ID; null means it must be fetched again, which the
        /// KSCustomer_ID setter forces.
        /// </summary>
        private ApiInfo _apiInfo;

        private ApiInfo apiInfo
        {
            get
            {
                if (_apiInfo == null)
                {
                    // Fetched once per customer and reused until KSCustomer_ID is reassigned.
                    _apiInfo = new Common.Common().GetApiInfo(this.KSCustomer_ID);
                }

                return _apiInfo;
            }
        }

        /// <summary>
        /// Cached client; GetOnlineQuantity reads this field directly, so the listing calls must
        /// create it first through apiClient.
        /// </summary>
        private ApiClient2 _apiClient;
        private ApiClient2 apiClient
        {
            get
            {
                if (_apiClient == null)
                {
                    // Built from apiInfo, so first use also loads the API info if it is not cached
                    // yet.
                    _apiClient = new ApiClient2(this.apiInfo);
                }
                return _apiClient;

            }
        }

        #region 商品搜索接口

        /// <summary>
        /// 获取爱库存线上所有商品
        /// </summary>
        /// <param name="dtBarcode">需要下载的货号集合</param>
        /// <param name="extendJson">扩展JSON格式参数</param>
        /// <returns></returns>
        public ApiResult DownLoadGoods(DataTable dtBarcode, string extendJson)
        {
            ApiResult result = new ApiResult();

            try
            {
                // A null or empty barcode table means a full download; the flag is also passed to
                // SaveOnLineGoods.
                bool blDownLoad = dtBarcode == null || dtBarcode.Rows.Count <= 0;

                // Both branches return rows in the same table shape from CreateOnlineGoodsTB, so
                // the steps after this one do not depend on which branch ran.
                DataTable dtOnlineGoods = blDownLoad ? GetOnlineGoods() : GetOnlineGoodsById(dtBarcode);

                // Keys are SKU ids as strings and values are current stock, so they can be matched
                // against WebBarcodeNum.
                var dicWebQty = GetOnlineQuantity(dtOnlineGoods);

                foreach (var item in dicWebQty)
                {
                    // Several rows may share one SKU id, so every matching row gets the stock
                    // value, not just the first one.
                    var details = from m in dtOnlineGoods.AsEnumerable()
                                  where m["WebBarcodeNum"].ConvertToString() == item.Key
                                  select m;
                    foreach (DataRow m in details)
                    {
                        // Replaces the stock taken from the listing response; SKUs with no entry
                        // in the dictionary keep their listing stock.
                        m["WebQuantity"] = item.Value;
                    }
                }

                // Result.Code is set to 1 only when there were rows to save; an empty download
                // just logs and leaves Code unchanged.
                if (dtOnlineGoods != null && dtOnlineGoods.Rows.Count > 0)
                {
                    result.Code = 1;

                    _dalKS2_OnlineGoods.SaveOnLineGoods(dtOnlineGoods, blDownLoad);
                }
                else
                {
                    Log.Instance.SaveLog(DateTime.Now.ToString() + "爱库存下载商品:" , "未下载到任何商品信息");
                }
            }
            catch (Exception ex)
            {
                // Any exception from paging, mapping, stock lookup or saving ends up here, so
                // nothing is saved and Code becomes -1.
                Log.Instance.SaveLog("线上商品下载", ex);

                result.Code = -1;
            }

            return result;
        }

        public void DownLoadGoods()
        {
            // Runs a full download (no barcodes) and discards the result.
            DownLoadGoods(null, null);
        }

        /// <summary>
        /// Collects every SKU updated in the last two years by splitting that span into one-month
        /// windows and paging each window 30 items at a time.
        /// </summary>
        private DataTable GetOnlineGoods()
        {
            DataTable dtOnlineGoods = new KS2_OnlineGoods().CreateOnlineGoodsTB();

            int pageCount = 30;
            // Shared by all windows and pages, so five failed responses in the whole run, not per
            // window, make each later failure end its window.
            int errorCount = 5;
            // Windows move forward from two years ago: the first covers start to start+1 month,
            // the next begins where it ended, and so on until now.
            DateTime updateTimeStart = DateTime.Now.AddYears(-2);
            DateTime updateTimeEnd = DateTime.Now;
            string response;
            DateTime periodEnd;

            while (updateTimeStart < updateTimeEnd)
            {
                int pageIndex = 1;
                periodEnd = updateTimeStart.AddMonths(1);
                
                // Clamps the last window to now, so a span of 24 months and a few days gives a
                // short final window.
                if (periodEnd > updateTimeEnd)
                {
                    periodEnd = updateTimeEnd;
                }

                while (true)
                {
                    // A failed response does not advance pageIndex, so the same page is asked for
                    // again until it succeeds or the error budget runs out.
                    response = apiClient.GetGoodsList(pageIndex, pageCount, updateTimeStart, periodEnd);

                    // The anonymous object is only a shape for deserialising the JSON response;
                    // its values are placeholders.
                    var oResponse = CustomConvert.JsonToAnonymousType(response, new { code = "", success = false, message = "", data = new { total = 0, skuList = new[] { new { skuId = "", title = "", properties = new[] { new { tag = "", value = "", alias = "" } }, cateName = "", cateLeafId = "", cateId = "", barCode = "", canAutoOnSale = true, crossedPrice = 0, enable = "", itemCode = "", prodName = "", stock = 0, skuProperties = new[] { new { propertyCode = "", propertyValue = "", propertyValueAlias = "" } } } } } });

                    if (!oResponse.success)
                    {
                        errorCount--;
                        Log.Instance.SaveLog("线上商品下载失败", string.Format("错误原因：{0}\r\n页数：{1}\r\n返回：{2}", oResponse.message, pageIndex, response));
                        if (errorCount <= 0)
                        {
                            break;
                        }

                    }
                    else
                    {
                        // A missing data block counts as a total of zero, which ends the window
                        // after this page.
                        int countTotal = oResponse.data?.total ?? 0;
                        if (oResponse.data != null && oResponse.data.skuList != null)
                        {
                            foreach (var skuInfo in oResponse.data.skuList)
                            {
                                MapInfoToOnlineGoodsTable(skuInfo, ref dtOnlineGoods);
                            }
                        }

                        // With a total of 65 and pages of 30, pages 1 and 2 continue (30 and 60
                        // are not above 65) and page 3 stops (90 > 65); with a total of 60, page 3
                        // is still requested before the loop stops.
                        if (pageIndex * pageCount > countTotal)
                        {
                            break;
                        }

                        pageIndex++;
                    }
                }

                // The next window begins at this window's end, so both windows use the same
                // boundary timestamp.
                updateTimeStart = periodEnd;
            }

            return dtOnlineGoods;
        }

        /// <summary>
        /// Looks up the SKUs for the BarCode column of the given table, 30 barcodes per request; 65
        /// barcodes give batches of 30, 30 and 5.
        /// </summary>
        private DataTable GetOnlineGoodsById(DataTable dtBarcode)
        {
            DataTable dtOnlineGoods = new KS2_OnlineGoods().CreateOnlineGoodsTB();

            int pageIndex = 0;
            int pageCount = 30;
            int errorCount = 5;
            string response;
            // The rows are counted again on each pass of the loop; the input table is not
            // modified.
            var rows = dtBarcode.Rows.Cast<DataRow>();
            while (pageIndex * pageCount < rows.Count())
            {
                var list = rows.Skip(pageIndex * pageCount).Take(pageCount)
                    .Select(t => t["BarCode"].ConvertToString()).ToList();
                // The batch of barcode strings is sent together with the fixed first argument 3.
                response = apiClient.GetGoodsById(3, list);

                var oResponse = CustomConvert.JsonToAnonymousType(response, new { code = "", success = false, message = "", data = new[] { new { skuId = "", title = "", properties = new[] { new { tag = "", value = "", alias = "" } }, cateName = "", cateLeafId = "", cateId = "", barCode = "", canAutoOnSale = true, crossedPrice = 0, enable = "", itemCode = "", prodName = "", stock = 0, skuProperties = new[] { new { propertyCode = "", propertyValue = "", propertyValueAlias = "" } } } } });

                if (!oResponse.success)
                {
                    errorCount--;
                    Log.Instance.SaveLog("线上商品下载失败", string.Format("错误原因：{0}\r\n页数：{1}\r\n返回：{2}", oResponse.message, pageIndex, response));
                    // After five failures in total the outer loop ends, and any batches not yet
                    // fetched are skipped.
                    if (errorCount <= 0)
                    {
                        break;
                    }
                }
                else
                {
                    if (oResponse.data != null)
                    {
                        foreach (var skuInfo in oResponse.data)
                        {
                            MapInfoToOnlineGoodsTable(skuInfo, ref dtOnlineGoods);
                        }

                    }

                    // Only a successful response moves on to the next batch; a failed batch is
                    // requested again.
                    pageIndex++;
                }
            }

            return dtOnlineGoods;
        }

        /// <summary>
        /// Turns one SKU from either response shape into a row of the online goods table, replacing
        /// the first existing row with the same item code and SKU id so the last copy seen wins.
        /// </summary>
        private void MapInfoToOnlineGoodsTable(dynamic skuInfo, ref DataTable dtOnlineGoods)
        {
            try
            {
                DataRow[] rows = (from a in dtOnlineGoods.AsEnumerable()
                                  where a["WebGoodsNum"].ToString() == ConvertService.ConvertToString(skuInfo.itemCode)
                                  && a["WebBarcodeNum"].ToString() == ConvertService.ConvertToString(skuInfo.skuId)
                                  select a).ToArray();

                if (rows.Length > 0)
                {
                    dtOnlineGoods.Rows.Remove(rows[0]);
                }

                DataRow row = dtOnlineGoods.NewRow();

                row["KSCustomer_ID"] = this.KSCustomer_ID;
                row["BarCode"] = ConvertService.ConvertToString(skuInfo.barCode);
                row["WebGoods_No"] = ConvertService.ConvertToString(skuInfo.itemCode);
                row["WebGoods_Name"] = ConvertService.ConvertToString(skuInfo.prodName);
                row["WebGoodsNum"] = ConvertService.ConvertToString(skuInfo.itemCode);
                row["WebBarcodeNum"] = ConvertService.ConvertToString(skuInfo.skuId);
                row["Heavy"] = 0;
                // An enabled SKU is marked on sale with CanAutoOnSale 0; any other value marks it
                // in stock with CanAutoOnSale 1.
                if (ConvertService.ConvertToBool(skuInfo.enable))
                {
                    row["GoodsStatus"] = "onsale";
                    row["CanAutoOnSale"] = 0;
                }
                else
                {
                    row["GoodsStatus"] = "instock";
                    row["CanAutoOnSale"] = 1;
                }
                // Provisional stock; DownLoadGoods overwrites it with the separately queried
                // quantity when one exists.
                row["WebQuantity"] = ConvertService.ConvertToString(skuInfo.stock);
                row["Price"] = ConvertService.ConvertToDecimal(skuInfo.crossedPrice);
                // Joins each SKU property as code:value:alias, separated by semicolons, for
                // example "c1:red:Red;c2:M:".
                row["Properties"] = string.Join(";", (skuInfo.skuProperties as object[])?.Select<object, object>((dynamic s) => ConvertService.ConvertToString(s.propertyCode) + ":" + ConvertService.ConvertToString(s.propertyValue) + ":" + ConvertService.ConvertToString(s.propertyValueAlias)));

                dtOnlineGoods.Rows.Add(row);
            }
            catch(Exception ex)
            {
                // Logs with the SKU id, then rethrows so the whole download fails instead of
                // saving a partial table.
                Log.Instance.SaveLog("商品信息转换", ex, skuInfo.skuId);

                throw ex;
            }
        }

        /// <summary>
        /// Same mapping as MapInfoToOnlineGoodsTable, but for the relate table: the barcode goes to
        /// SkuOuterID and the properties to SkuProperties.
        /// </summary>
        private void MapInfoToOnlineGoodsTableRelate(dynamic skuInfo, ref DataTable dtOnlineGoods)
        {
            try
            {
                DataRow[] rows = (from a in dtOnlineGoods.AsEnumerable()
                                  where a["WebGoodsNum"].ToString() == ConvertService.ConvertToString(skuInfo.itemCode)
                                  && a["WebBarcodeNum"].ToString() == ConvertService.ConvertToString(skuInfo.skuId)
                                  select a).ToArray();

                if (rows.Length > 0)
                {
                    dtOnlineGoods.Rows.Remove(rows[0]);
                }

                DataRow row = dtOnlineGoods.NewRow();

                row["KSCustomer_ID"] = this.KSCustomer_ID;
                // The relate table has SkuOuterID instead of BarCode, matching the empty table
                // from GetPDDOnlineGoodsRelateEmpty.
                row["SkuOuterID"] = ConvertService.ConvertToString(skuInfo.barCode);
                row["WebGoods_No"] = ConvertService.ConvertToString(skuInfo.itemCode);
                row["WebGoods_Name"] = ConvertService.ConvertToString(skuInfo.prodName);
                row["WebGoodsNum"] = ConvertService.ConvertToString(skuInfo.itemCode);
                row["WebBarcodeNum"] = ConvertService.ConvertToString(skuInfo.skuId);
                row["Heavy"] = 0;
                if (ConvertService.ConvertToBool(skuInfo.enable))
                {
                    row["GoodsStatus"] = "onsale";
                    row["CanAutoOnSale"] = 0;
                }
                else
                {
                    row["GoodsStatus"] = "instock";
                    row["CanAutoOnSale"] = 1;
                }
                row["WebQuantity"] = ConvertService.ConvertToString(skuInfo.stock);
                row["Price"] = ConvertService.ConvertToDecimal(skuInfo.crossedPrice);
                row["SkuProperties"] = string.Join(";", (skuInfo.skuProperties as object[])?.Select<object, object>((dynamic s) => ConvertService.ConvertToString(s.propertyCode) + ":" + ConvertService.ConvertToString(s.propertyValue) + ":" + ConvertService.ConvertToString(s.propertyValueAlias)));

                dtOnlineGoods.Rows.Add(row);
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("商品信息转换", ex, skuInfo.skuId);

                throw ex;
            }
        }

        /// <summary>
        /// 获取爱库存线上商品及对应商品关联表
        /// </summary>
        /// <param name="extendJson">扩展JSON格式参数</param>
        /// <returns></returns>
        public ApiResult DownLoadGoodsRelate(string extendJson)
        {
            ApiResult result = new ApiResult();

            try
            {
                // Fetches all listings from the last two years; unlike DownLoadGoods, this path
                // has no barcode filter.
                DataTable dtOnlineGoods = GetOnlineGoodsRelate();

                var dicWebQty = GetOnlineQuantity(dtOnlineGoods);

                foreach (var item in dicWebQty)
                {
                    var details = from m in dtOnlineGoods.AsEnumerable()
                                  where m["WebBarcodeNum"].ConvertToString() == item.Key
                                  select m;
                    foreach (DataRow m in details)
                    {
                        m["WebQuantity"] = item.Value;
                    }
                }

                // The save gets the customer id explicitly together with the table.
                if (dtOnlineGoods.Rows.Count > 0)
                {
                    _dalKS2_OnlineGoodsRelate.Save(this.KSCustomer_ID, dtOnlineGoods);

                    result.Code = 1;
                }

                // Code is set to 1 only by a save, so a code that is still 0 means nothing was
                // downloaded and is reported as -1 with a message.
                if (result.Code == 0)
                {
                    result.Code = -1;
                    result.Msg = "未下载到任何商品信息";
                }
            }
            catch (Exception ex)
            {
                result.Code = -1;
                result.Msg = ex.Message;

                Log.Instance.SaveLog("线上商品下载", ex);
            }

            return result;
        }

        /// <summary>
        /// Same paging and error budget as GetOnlineGoods, but over six-month windows (about four
        /// for two years), filling the relate table shape.
        /// </summary>
        private DataTable GetOnlineGoodsRelate()
        {
            DataTable dtOnlineGoods = _dalKS2_OnlineGoodsRelate.GetPDDOnlineGoodsRelateEmpty();

            int pageCount = 30;
            int errorCount = 5;
            DateTime updateTimeStart = DateTime.Now.AddYears(-2);
            DateTime updateTimeEnd = DateTime.Now;
            string response;
            DateTime periodEnd;

            while (updateTimeStart < updateTimeEnd)
            {
                int pageIndex = 1;
                // Six months per window instead of one, so fewer list requests cover the same two
                // years.
                periodEnd = updateTimeStart.AddMonths(6);

                if (periodEnd > updateTimeEnd)
                {
                    periodEnd = updateTimeEnd;
                }

                while (true)
                {
                    response = apiClient.GetGoodsList(pageIndex, pageCount, updateTimeStart, periodEnd);

                    var oResponse = CustomConvert.JsonToAnonymousType(response, new { code = "", success = false, message = "", data = new { total = 0, skuList = new[] { new { skuId = "", title = "", properties = new[] { new { tag = "", value = "", alias = "" } }, cateName = "", cateLeafId = "", cateId = "", barCode = "", canAutoOnSale = true, crossedPrice = 0, enable = "", itemCode = "", prodName = "", stock = 0, skuProperties = new[] { new { propertyCode = "", propertyValue = "", propertyValueAlias = "" } } } } } });

                    if (!oResponse.success)
                    {
                        errorCount--;
                        Log.Instance.SaveLog("线上商品下载失败", string.Format("错误原因：{0}\r\n页数：{1}\r\n返回：{2}", oResponse.message, pageIndex, response));
                        if (errorCount <= 0)
                        {
                            break;
                        }
                    }
                    else
                    {
                        int countTotal = oResponse.data?.total ?? 0;
                        if (oResponse.data != null && oResponse.data.skuList != null)
                        {
                            foreach (var skuInfo in oResponse.data.skuList)
                            {
                                MapInfoToOnlineGoodsTableRelate(skuInfo, ref dtOnlineGoods);
                            }
                        }

                        // Same stop rule as GetOnlineGoods: stop once pageIndex times 30 is
                        // greater than the reported total.
                        if (pageIndex * pageCount > countTotal)
                        {
                            break;
                        }

                        pageIndex++;
                    }
                }

                updateTimeStart = periodEnd;
            }

            return dtOnlineGoods;
        }

        public void DownLoadO2oGoods(string O2oCustomerID)
        {
            
        }

        #endregion


        #region 商品编辑接口
        
        /// <summary>
        /// Always returns -1 with a not-supported message; no request is sent.
        /// </summary>
        public ApiResult Upload(DataTable dtGoods)
        {
            ApiResult result = new ApiResult();
            result.Code = -1;
            result.Msg = "爱库存暂不支持同步商家编码！";

            return result;
        }
        #endregion


        #region 查询与售后接口

        /// <summary>
        /// Looks up current stock for each distinct WebBarcodeNum in batches of 30 and returns a
        /// map from SKU id to quantity; a null or empty table gives an empty map without calling
        /// the API.
        /// </summary>
        private Dictionary<string, int> GetOnlineQuantity(DataTable dtWebBarcode)
        {
            Dictionary<string, int> dicWebQty = new Dictionary<string, int>();

            if(dtWebBarcode == null)
            {
                return dicWebQty;
            }

            // Distinct ids mean a SKU that appears in several rows is requested only once.
            var lstBarcode = dtWebBarcode.AsEnumerable().Select(m => m["WebBarcodeNum"].ConvertToString()).Distinct().ToList();

            if(lstBarcode.Count <= 0)
            {
                return dicWebQty;
            }

            int intPage = 0;
            int intPageSize = 30;

            while (intPage * intPageSize < lstBarcode.Count)
            {
                var lstCurrent = lstBarcode.Skip(intPage * intPageSize).Take(intPageSize).ToList();
                // Uses the cached client field, which the earlier listing calls have already
                // created through apiClient.
                var responseAK = this._apiClient.GetGoodsStock(lstCurrent);

                // Deserialises against a shape where skuId is numeric and preDeductStoreNum is a
                // string, so both are converted before use.
                var responseObj = CustomConvert.JsonToAnonymousType(responseAK, new { code = "", success = false, message = "", data = new { skuInfos = new[] { new { skuId = 0, preDeductStoreNum = "", skuStatus = "", storeStatus = "", leftStoreNum = 0 } } } });

                if (responseObj != null && responseObj.success && responseObj.data != null && responseObj.data.skuInfos != null)
                {
                    foreach (var sku in responseObj.data.skuInfos)
                    {
                        // Quantity is left stock plus pre-deducted stock, for example 8 left and 2
                        // pre-deducted give 10; a repeated SKU id overwrites the earlier value.
                        dicWebQty[sku.skuId.ToString()] = sku.leftStoreNum.ConvertToInt() + sku.preDeductStoreNum.ConvertToInt();
                    }
                }
                else if(responseObj != null && !responseObj.success && responseObj.message.Contains("接口权限异常"))
                {
                    // A permission error stops all further batches, and the quantities gathered so
                    // far are still returned.
                    Log.Instance.SaveLog("获取SKU库存失败", responseObj.message + "，跳过下载SKU库存步骤。");
                    break;
                }

                // Any other failed batch is skipped without retry, so its SKUs keep their listing
                // stock.
                intPage++;
            }

            return dicWebQty;
        }

        #endregion
    }
}
