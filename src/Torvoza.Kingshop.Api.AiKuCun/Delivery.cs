/*
 * Reports a shipped order to the platform. It gathers order, goods and logistics data from the
 * data layer and picks the right delivery call on ApiClient2. The ApiInfo and ApiClient2 are
 * created lazily and cached per customer ID. Setting the ID discards both, so the next access
 * rebuilds them. DeliverySend signals every failure by throwing after logging. It always writes an
 * upload-status record in its finally block, whether the call succeeded or not.
 */
using Newtonsoft.Json;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.Kingshop.Api.Common;
using Torvoza.Kingshop.Api.Interface;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.Dal;
using Torvoza.Kingshop.Entity;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Torvoza.Kingshop.Api.AiKuCun
{
    /// <summary>
    /// Only per-order delivery is implemented. WholeOrderDelivery always reports that it is
    /// unsupported.
    /// </summary>
    public class Delivery : IDelivery
    {
        /// <summary>
        /// 客户ID（更换店铺时重新获取接口信息）
        /// </summary>
        public string KSCustomer_ID { get { return _KSCustomer_ID; } set { _KSCustomer_ID = value; _apiInfo = null; _apiClient = null; } }
        /// <summary>
        /// Backing field. Writes must go through the KSCustomer_ID property so that the cached API
        /// objects are cleared.
        /// </summary>
        private string _KSCustomer_ID;

        private ApiInfo _apiInfo;
        private ApiClient2 _apiClient;
        /// <summary>
        /// Assigns through the property, which also leaves both caches null for lazy creation.
        /// </summary>
        public Delivery(string ksCustomer_ID)
        {
            KSCustomer_ID = ksCustomer_ID;
        }

        /// <summary>
        /// Loads the credentials on first use and returns the cached object afterwards, until
        /// KSCustomer_ID changes.
        /// </summary>
        private ApiInfo apiInfo
        {
            get
            {
                if (_apiInfo == null)
                {
                    _apiInfo = new Common.Common().GetApiInfo(KSCustomer_ID);
                }
                return _apiInfo;
            }
        }

        /// <summary>
        /// Reads apiInfo, so the first use also triggers the credential lookup.
        /// </summary>
        private ApiClient2 apiClient
        {
            get
            {
                if (_apiClient == null)
                {
                    _apiClient = new ApiClient2(apiInfo);
                }
                return _apiClient;
            }
        }

        /// <summary>
        /// A successful run returns Code 1 and marks the order's process status. Every failure path
        /// throws, including a missing order, missing goods or a rejected platform call, so callers
        /// see failure as an exception, never as a returned code. Auto and isReSend are not read
        /// here.
        /// </summary>
        public ApiResult DeliverySend(DeliveryInfo info, bool Auto, bool isReSend = false)
        {
            #region 记录上传日志

            var dbRetailOrderDelivery = new Dal.KS2_RetailOrderDelivery();
            ApiResult ret = new ApiResult();

            //json结果集
            ret.Code = 1;
            bool issuccess = true;
            string exceptionMessage = "";
            string jsonResult = "";
            try
            {
                // The first row must exist; it is the guard for every later step.
                var dsRet = new KS2_RetailOrder().OtherSelectDeliveryByID(info.RetailOrderID, info.EOrderID);
                if (dsRet.Tables.Count == 0 || dsRet.Tables[0].Rows.Count == 0)
                {
                    ret.Code = -1;
                    ret.Msg = "找不到符合的订单";
                    throw new Exception("找不到符合的订单");
                }

                DataSet ds = dbRetailOrderDelivery.GetGoodsByRetailOrderIDAndEOrderID(info.RetailOrderID, info.EOrderID, info.IsForceDeliver);
                if (ds.Tables[0].Rows.Count <= 0)
                {
                    ret.Code = -1;
                    ret.Msg = "找不到要发货的货品信息";
                    throw new Exception("找不到要发货的货品信息");
                }

                //是否分单发货
                int issplitsend = 0;
                // The order counts as a split shipment when the data layer returns a positive
                // count for it. Only then are goods lines listed. Otherwise empty lists are sent
                // with isSplit 0.
                if (new KS2_RetailOrderDelivery().GetIsNotDeliverySplitRetailOrderByRetailOrderID(info.RetailOrderID) > 0)
                {
                    issplitsend = 1;
                }

                //获取物流公司信息
                DataTable dtLogistics = new KS2_Logistics().SelectByID(info.LogisticsID).Tables[1];
                DataRow[] drs = dtLogistics.Select("PlatformID=30");//30是爱库存的平台编码
                // Falls back to the internal logistics ID when no platform-specific code exists
                // for this carrier.
                string expressName = info.LogisticsID;
                if (drs.Length > 0)//是爱库存的物流编码不用平台转换
                {
                    expressName = drs[0]["PlatformCode"].ToString();
                }

                string activityId = ConvertService.ConvertToString(dsRet.Tables[0].Rows[0]["ActivityID"]);
                ApiResult ret3;

                // Order IDs starting with "AD" use the older call, which takes goods IDs only. All
                // other IDs use the v2 call with quantities.
                if (info.EOrderID.StartsWith("AD"))
                {
                    List<string> eOrderGoodsIDs = new List<string>();
                    if (issplitsend == 1)
                    {
                        foreach (DataRow dr in ds.Tables[0].Rows)
                        {
                            string sEOrderGoodsID = ConvertService.ConvertToString(dr["EOrderGoodsID"]);
                            if (!string.IsNullOrEmpty(sEOrderGoodsID))
                            {
                                eOrderGoodsIDs.Add(sEOrderGoodsID);
                            }
                        }
                    }
                    ret3 = apiClient.Delivery(info.EOrderID, eOrderGoodsIDs, expressName, info.ExpressNo, issplitsend);
                }
                else
                {
                    // Lines with an empty goods ID, or a quantity of 0 or less, are left out of
                    // the v2 list.
                    List<Tuple<string,int>> eOrderGoodsIDs = new List<Tuple<string, int>>();
                    if (issplitsend == 1)
                    {
                        foreach (DataRow dr in ds.Tables[0].Rows)
                        {
                            string sEOrderGoodsID = ConvertService.ConvertToString(dr["EOrderGoodsID"]);
                            int num = ConvertService.ConvertToInt(dr["Quantity"]);
                            if (!string.IsNullOrEmpty(sEOrderGoodsID) && num>0)
                            {
                                eOrderGoodsIDs.Add(new Tuple<string, int>(sEOrderGoodsID, num));
                            }
                        }
                    }
                    ret3 = apiClient.Delivery_V2(info.EOrderID, eOrderGoodsIDs, expressName, info.ExpressNo, issplitsend);
                }
                
                if (ret3.Code == 1)
                {
                    //正常
                }
                else
                {
                    issuccess = false;
                    string ErrorMsg = string.Format("爱库存发货接口失败[{0}],错误描述：{1},expressName:{2},express_no:{3}", info.EOrderID, ret3.Msg, expressName, info.ExpressNo);
                    throw new Exception(ErrorMsg);
                }
                // Reached only after the platform accepted the delivery.
                new KS2_RetailOrderProcess().UpdataOperatorStatusByEOrderID(info.RetailOrderID, 5);
            }
            catch (Exception ex)
            {
                // The exception text is logged and then rethrown unchanged, so the caller still
                // receives the original error.
                issuccess = false;
                string previousMessage= exceptionMessage;
                exceptionMessage = ex.ToString();
                exceptionMessage = exceptionMessage + "\n 返回数据:" + previousMessage;
                Log.Instance.SaveLog("AiKuCun.DeliverySend", exceptionMessage);
                throw;
            }
            finally
            {
                //上传记录日志
                object obj = new { TradeID = info.EOrderID ,logistics_company= info.LogisticsID,logistics_no = info.ExpressNo,end_consignee_info= jsonResult };
                string jsonval= JsonConvert.SerializeObject(obj);
                new KS2_RetailOrderDelivery().InsertOrderStatusUploadLogAsync(info.EOrderID, issuccess, jsonval, exceptionMessage);
            }

            #endregion

            return ret;
        }

        public void WaybillSend(DeliveryInfo info)
        {
            
        }

        /// <summary>
        /// Returns Code -500 and never contacts the platform.
        /// </summary>
        public ApiResult WholeOrderDelivery(DeliveryInfo info, bool Auto, bool isReSend = false)
        {
            ApiResult ret3 = new ApiResult();
            ret3.Code = -500;
            ret3.Msg = "不支持整单同一包裹发货";
            return ret3;
        }

    }
}
