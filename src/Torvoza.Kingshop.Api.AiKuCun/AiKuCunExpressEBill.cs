/*
 * Requests electronic waybill numbers from the AiKuCun API for retail orders, stores the returned
 * print data, and also cancels waybills and downloads a shop's signed branches and sender
 * addresses. GetWayCode loads the order rows, runs every receiver-decryption pass over them, and
 * then hands each row to a queued work item running GetWayBillApi. GetWayBillApi picks the trade
 * number, resolves the sender address from the database or from the API through GetWayBillSearch
 * and GetEbillSubscribesData, and builds the JSON request. It then calls GetExpressEBill and
 * SaveExpressEBill and appends each order's number or error to a shared result table.
 * GetOrderWayBill does the same for one OrderExpressEBillInfo and returns the print data instead
 * of saving it. Every API call goes through a per-shop client cache, and the KSCustomer_ID
 * property decides which cached client apiClient returns, so callers assign it before they use
 * apiClient.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.Kingshop.Api.Common;
using Torvoza.Kingshop.Api.Interface;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.Dal;
using Torvoza.Kingshop.Dal.KSCustomer;
using Torvoza.Kingshop.Entity;
using Torvoza.Kingshop.SafeController;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;

namespace Torvoza.Kingshop.Api.AiKuCun
{
    public class AiKuCunExpressEBill : IExpressEBill, IOrderWayBill
    {
        /// <summary>
        /// Used only through GetWaybillKS2Customer, which is called with the setting key
        /// "KS2_ISOpenAiKuCunExpressEBill" to check that a shop has this waybill feature enabled;
        /// an empty or null result stops the caller.
        /// </summary>
        private readonly Torvoza.Kingshop.Dal.KS2_Customer ks_customer = new Torvoza.Kingshop.Dal.KS2_Customer();
        /// <summary>
        /// Compared with each row's PlatformID to decide when the *Encrypt receiver columns replace
        /// the plain ones, and passed to CheckDecryptStatus and GetWaybillKS2Customer.
        /// </summary>
        private readonly int PlatformID = 30;
        /// <summary>
        /// Passed to SelectDeliveryAddress when looking up a sender address and written into the
        /// EExpressType column of branch rows built from the API response.
        /// </summary>
        private readonly int nEExpressType = 11;
        /// <summary>
        /// Only used as a string argument to VirtualNumberReform before any request is built.
        /// </summary>
        private readonly int eBillType = 14;

        #region 构造封装

        /// <summary>
        /// 各店铺的API客户端（按店铺缓存，多线程共用）
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, ApiClient2> _apiClients = new System.Collections.Concurrent.ConcurrentDictionary<string, ApiClient2>();

        /// <summary>
        /// Instance state that selects the client apiClient returns; GetWayBillApi,
        /// GetExpressEBill, GetEbillSubscribesData, GetOrderWayBill and both CancelWayBill
        /// overloads assign it, so it holds whichever shop id was assigned last.
        /// </summary>
        public string KSCustomer_ID { get; set; }

        /// <summary>
        /// Nothing is stored in the property itself; each read looks up the cache again using the
        /// current KSCustomer_ID.
        /// </summary>
        private ApiClient2 apiClient
        {
            get
            {
                return GetApiClient(KSCustomer_ID);
            }
        }

        /// <summary>
        /// 按店铺获取API客户端
        /// </summary>
        private ApiClient2 GetApiClient(string ksCustomer_ID)
        {
            // GetOrAdd builds an ApiClient2 the first time a shop id is seen and returns the
            // stored one afterwards, so each shop keeps one client for the life of this instance;
            // a null id makes ConcurrentDictionary throw ArgumentNullException.
            return this._apiClients.GetOrAdd(ksCustomer_ID, id => new ApiClient2(id));
        }
        #endregion


        /// <summary>
        /// Returns the table created by CreateReturnEBill, which the work items fill with one row
        /// per order: the express number with code 0, or code -500 and an error text. Orders that
        /// already have a waybill record get no row. Only the TemplateUrl check, the decryption
        /// status check and the lookups before the thread section can throw out of this method;
        /// per-order failures become rows.
        /// </summary>
        public System.Data.DataTable GetWayCode(System.Data.DataTable orderTable, System.Data.DataTable dtSfParam, string selBranchCode = "")
        {
            System.Data.DataTable dtReturnEBill = Torvoza.Kingshop.NewDal.KS2_ExpressEBill.CreateReturnEBill();
            Torvoza.Kingshop.Dal.KS2_ExpressEBill objExpressEBill = new Torvoza.Kingshop.Dal.KS2_ExpressEBill();
            System.Data.DataTable dataTable = objExpressEBill.SelectByOrderID(orderTable);

            // Runs before any decryption or API call, so a single row with an empty TemplateUrl
            // aborts the whole batch with one exception.
            foreach (System.Data.DataRow dr in dataTable.Rows)
            {
                if (string.IsNullOrEmpty(Torvoza.Core.ConvertService.ConvertToString(dr["TemplateUrl"])))
                {
                    throw new System.Exception("物流公司资料对应电子面单编号设置有误。");
                }
            }

            // A captured local passed by ref, so all queued work items read and write the same
            // variable; once one item obtains a token, later items skip GetToken.
            string token = "";
            #region 订单用户信息解密

            // Options for the first decryption pass: notProcessAddress "0", isOaidDecrypt "1" and
            // Scene "1004" are passed as given.
            Dictionary<string, string> dicReceiverNotProcessAddress = new Dictionary<string, string>();
            dicReceiverNotProcessAddress.Add("notProcessAddress", "0");
            dicReceiverNotProcessAddress.Add("isOaidDecrypt", "1");
            dicReceiverNotProcessAddress.Add("Scene", "1004");
            TaoBaoSafeController.FinalDecryptDataTableReceiverInfo(dataTable, dicReceiverNotProcessAddress);

            // Every decryption pass below receives the same dataTable, and all of them run before
            // CheckDecryptStatus inspects the result.
            SafeController.SafeController.DecryptDataTableReceiverInfo(dataTable, new System.Collections.Generic.Dictionary<string, dynamic>() { { "IsDecryptMobile", true } });

            PDDSafeController.DecryptDataTableReceiverInfo(dataTable);
            VIPMarketPlaceSafeController.DecryptDataTableReceiverInfo(dataTable);
            YouZanSafeController.DecryptDataTableReceiverInfo(dataTable);
            XiaoDianSafeController.DecryptDataTableReceiverInfo(dataTable);
            KuaiShouSafeController.DecryptDataTableReceiverInfo(dataTable);
            YunMallSafeController.DecryptDataTableReceiverInfo(dataTable);
            WeixinVideoShop.DecryptDataTableReceiverInfo(dataTable);
            XiaoHongShuSafeController.DecryptDataTableReceiverInfo(dataTable);

            // A non-blank return is treated as an error text and thrown, so no waybill is
            // requested for any row when decryption reports a problem.
            var decryptdata = Torvoza.Kingshop.NewDal.KS2_Commons.CheckDecryptStatus(dataTable, PlatformID);
            if (!string.IsNullOrWhiteSpace(decryptdata))
            {
                throw new Exception(decryptdata);
            }
            #endregion


            SafeController.CommonSafeController.VirtualNumberReform(dataTable, eBillType.ToString());

            // Per-order override columns IsUseAloneSFConfig, ExpressType and CodBank;
            // GetWayBillApi matches rows here by RetailOrderID when the carrier code is in
            // SFBrandCode.
            var sfConfigTable = new Torvoza.Kingshop.Dal.KS2_RetailOrderProcess().SelectAloneExpressConfigInfo(dataTable, new List<string>() { "IsUseAloneSFConfig", "ExpressType", "CodBank" }).AsEnumerable();

            DataTable dtArea = Torvoza.Common.Dal.Commons.GetTableData("KS2_Area", "*").Tables[0];

            #region 多线程部分

            Torvoza.Kingshop.Commons.Common.SetThreadPoolConfig();
            // ThreadPoolQueueUserWorkItem adds to this list through ref, and ThreadPoolWaitAll
            // waits on the same list before the result is returned.
            List<ManualResetEvent> _mrelist = new List<ManualResetEvent>();

            foreach (DataRow dr in dataTable.Rows)
            {
                // The lambda captures _dr, declared inside the loop body, so every queued item
                // works on the row CopyDataRow returned for its own iteration.
                DataRow _dr = dr.CopyDataRow();
                Action<object> action = (obj) =>
                {
                    #region 获取电子面单号码

                    // These out values are filled by GetWayBillApi but not read after the call
                    // returns.
                    string strCodBank = "";
                    int intExpressType = 0;
                    GetWayBillApi(dtSfParam, selBranchCode, dtReturnEBill, objExpressEBill, dataTable, ref token, out strCodBank, out intExpressType, sfConfigTable, _dr);

                    #endregion
                };
                Torvoza.Kingshop.Commons.Common.ThreadPoolQueueUserWorkItem(action, ref _mrelist);
            }
            // GetWayCode returns only after ThreadPoolWaitAll returns; dtReturnEBill then holds
            // whatever rows the work items appended.
            if (Torvoza.Kingshop.Commons.Common.ThreadPoolWaitAll(_mrelist))
            {
            }
            #endregion
            return dtReturnEBill;
        }

        /// <summary>
        /// Handles one order row end to end. Failures are not thrown to the caller: the inner catch
        /// logs the serialized response and the outer catch logs the exception and resets the out
        /// values, and both append a -500 row carrying the order id and the exception message.
        /// Receiver columns of dr may be rewritten here before they go into the request.
        /// </summary>
        private void GetWayBillApi(DataTable dtSfParam, string selBranchCode, DataTable dtReturnEBill, Torvoza.Kingshop.Dal.KS2_ExpressEBill objExpressEBill, DataTable dataTable, ref string token, out string strCodBank, out int intExpressType,
                                    EnumerableRowCollection<System.Data.DataRow> sfConfigTable, System.Data.DataRow dr)
        {

            #region 获取电子面单号码

            // Read before the try so both catch blocks can name the order in their -500 rows.
            string RetailOrderID = dr["RetailOrderID"].ToString();
            string ksCustomers = Torvoza.Core.ConvertService.ConvertToString(dr["KSCustomer_ID"]).Trim();

            try
            {
                #region 雲集社区
                //雲集社区订单。因雲集物流没有邻长电话号码。所以需要解密。
                if (Torvoza.Core.ConvertService.ConvertToString(dr["PlatformID"]) == "33" &&
                    !string.IsNullOrEmpty(Torvoza.Core.ConvertService.ConvertToString(dr["ReceiverMobile"])) &&
                    Torvoza.Core.ConvertService.ConvertToString(dr["ReceiverMobile"]).StartsWith("YUNJI_"))
                {
                    ApiInfo apiServiceInfo = new Torvoza.Kingshop.Api.Common.Common().GetApiInfo(ksCustomers);

                    //创建API客户端
                    IApiClient apiPluginClient = Yunji.ApiFactory.CreateApiClient(apiServiceInfo);

                    // GetToken runs only while the shared token is empty; a response whose code is
                    // not "0" leaves it empty, the phone is not decoded and the next row tries
                    // again.
                    if (string.IsNullOrEmpty(token))
                    {
                        //生成令牌
                        var tokenResult = apiPluginClient.GetToken();
                        // A response that is not a JSON object makes jo null, and the indexer then
                        // throws into the outer catch, which reports the order as -500.
                        var jo = JsonConvert.DeserializeObject(tokenResult) as JObject;
                        if (Torvoza.Core.ConvertService.ConvertToString(jo["code"]) == "0")
                        {
                            token = Torvoza.Core.ConvertService.ConvertToString(jo["data"]["token"]);
                        }
                        else
                        {
                            token = "";
                        }
                    }
                    // The "YUNJI_" prefix is stripped before sending; a non-empty decoded value
                    // overwrites both ReceiverMobile and ReceiverPhone, an empty one leaves them
                    // unchanged.
                    if (!string.IsNullOrEmpty(token))
                    {
                        //解密手机号码
                        var decodePhoneResult = apiPluginClient.GetDecodePhone(token, JsonConvert.SerializeObject(new
                        {
                            p = Torvoza.Core.ConvertService.ConvertToString(dr["ReceiverMobile"]).Replace("YUNJI_", "")
                        }));
                        if (!string.IsNullOrEmpty(decodePhoneResult))
                        {
                            dr["ReceiverMobile"] = decodePhoneResult;
                            dr["ReceiverPhone"] = decodePhoneResult;
                        }
                    }
                }
                #endregion

                #region 淘宝解密优化方案
                // For rows of this class's PlatformID, every non-blank *Encrypt column replaces
                // its plain receiver column, so the request carries those values instead of the
                // decrypted ones.
                if (Torvoza.Core.ConvertService.ConvertToInt(dr["PlatformID"]) == PlatformID)
                {
                    if (!string.IsNullOrWhiteSpace(dr["ReceiverNameEncrypt"].ToString()))
                    {
                        dr["ReceiverName"] = dr["ReceiverNameEncrypt"];
                    }
                    if (!string.IsNullOrWhiteSpace(dr["ReceiverMobileEncrypt"].ToString()))
                    {
                        dr["ReceiverMobile"] = dr["ReceiverMobileEncrypt"];
                    }
                    if (!string.IsNullOrWhiteSpace(dr["ReceiverPhoneEncrypt"].ToString()))
                    {
                        dr["ReceiverPhone"] = dr["ReceiverPhoneEncrypt"];
                    }
                    if (!string.IsNullOrWhiteSpace(dr["ReceiverAddressEncrypt"].ToString()))
                    {
                        dr["ReceiverAddress"] = dr["ReceiverAddressEncrypt"];
                    }
                }
                #endregion

                createEbillOrdersResponse responsejson = null;
                strCodBank = "";
                intExpressType = 0;

                string authOEAId = string.Empty;
                // Defaults come from the first row of dtSfParam when the columns exist; the
                // carrier branch below can override both.
                if (dtSfParam.Columns.Contains("CodBank")) strCodBank = Torvoza.Core.ConvertService.ConvertToString(dtSfParam.Rows[0]["CodBank"]);
                if (dtSfParam.Columns.Contains("ExpressType")) intExpressType = Torvoza.Core.ConvertService.ConvertToInt(dtSfParam.Rows[0]["ExpressType"]);

                string oldEOrderID = dr["EOrderID"].ToString();
                bool isManual = Torvoza.Core.ConvertService.ConvertToBool(dr["IsManual"]);

                // Trade number selection: it starts as the row's own EOrderID, then a Manual_ID
                // value or one of the fallbacks below may replace it.
                var strEOrderID = oldEOrderID;
                var orderChannelsType = string.IsNullOrWhiteSpace(Torvoza.Core.ConvertService.ConvertToString(dr["OrderChannelsType"])) ? "OTHERS" : Torvoza.Core.ConvertService.ConvertToString(dr["OrderChannelsType"]);
                string selfm_id = string.Empty;
                // For AccessThridPartType 1, 2, 3, 5 or 6 the largest numeric entry of Manual_ID
                // wins: "12,305,7" sorts by Int64 descending to "305", which becomes strEOrderID.
                if (new int[] { 1, 2, 3, 5, 6 }.Contains(Torvoza.Core.ConvertService.ConvertToInt(dr["AccessThridPartType"])))
                {
                    selfm_id = Torvoza.Kingshop.Commons.CustomConvert.ToString(dr["Manual_ID"]).Split(',').OrderByDescending(s => Torvoza.Core.ConvertService.ConvertToInt64(s)).First();
                    if (!string.IsNullOrWhiteSpace(selfm_id))
                    {
                        strEOrderID = selfm_id;
                    }
                }

                // && binds tighter than ||, so PlatformID, OrderType 1 and a non-empty OldEOrderID
                // together form one alternative beside the empty, "O", "H" and manual cases; the
                // block runs only when no Manual_ID value was chosen.
                if (string.IsNullOrWhiteSpace(selfm_id) && (string.IsNullOrWhiteSpace(oldEOrderID) || oldEOrderID.StartsWith("O") || oldEOrderID.StartsWith("H") || isManual || Torvoza.Core.ConvertService.ConvertToInt(dr["PlatformID"]) == PlatformID && Torvoza.Kingshop.Commons.CustomConvert.ToInt32(dr["OrderType"]) == 1 && !string.IsNullOrEmpty(dr["OldEOrderID"]?.ToString())))
                {
                    // Default fallback: the retail order id with channel "OTHERS"; the branches
                    // below may pick a different id.
                    strEOrderID = RetailOrderID;
                    orderChannelsType = "OTHERS";

                    if (Torvoza.Kingshop.Commons.CustomConvert.ToInt32(dr["OrderType"]) == 1 && !string.IsNullOrEmpty(dr["OldEOrderID"]?.ToString()))
                    {
                        // The largest numeric entry of OldEOrderID is used, for example "1001,999"
                        // gives "1001", and the row's channel type is restored.
                        strEOrderID = dr["OldEOrderID"].ToString().Split(',').OrderByDescending(s => Torvoza.Core.ConvertService.ConvertToInt64(s)).First();
                        orderChannelsType = string.IsNullOrWhiteSpace(Torvoza.Core.ConvertService.ConvertToString(dr["OrderChannelsType"])) ? "OTHERS" : Torvoza.Core.ConvertService.ConvertToString(dr["OrderChannelsType"]);
                    }
                    else if (!string.IsNullOrWhiteSpace(dr["MergedEOrderID"].ToString()) && !isManual)
                    {
                        // The first merged id that does not start with "O" or "H" is used:
                        // "O123,H45,778" gives "778"; if every entry starts with one of those, the
                        // retail order id stays.
                        string[] eOrderIds = dr["MergedEOrderID"].ToString().Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var k in eOrderIds)
                        {
                            if (!string.IsNullOrWhiteSpace(k) && !k.StartsWith("O") && !k.StartsWith("H"))
                            {
                                strEOrderID = k;
                                orderChannelsType = string.IsNullOrWhiteSpace(Torvoza.Core.ConvertService.ConvertToString(dr["OrderChannelsType"])) ? "OTHERS" : Torvoza.Core.ConvertService.ConvertToString(dr["OrderChannelsType"]);
                                break;
                            }
                        }
                    }

                    // When the chosen trade number belongs to another order, that order's
                    // non-blank *Encrypt receiver values from KS2_RetailOrder replace the current
                    // ones; quotes in the id are doubled inside the SQL literal, and a missing
                    // order changes nothing.
                    if (Torvoza.Core.ConvertService.ConvertToInt(dr["PlatformID"]) == PlatformID && strEOrderID != oldEOrderID && strEOrderID != RetailOrderID)
                    {
                        DataTable dtorder = Torvoza.Kingshop.NewDal.KS2_Commons.GetTableBySql("SELECT TOP 1 * FROM KS2_RetailOrder A WHERE A.EOrderID = '" + strEOrderID.Replace("'", "''") + "'").Tables[0];
                        if (dtorder.Rows.Count > 0)
                        {
                            if (!string.IsNullOrWhiteSpace(dtorder.Rows[0]["ReceiverNameEncrypt"].ToString()))
                            {
                                dr["ReceiverName"] = dtorder.Rows[0]["ReceiverNameEncrypt"];
                            }
                            if (!string.IsNullOrWhiteSpace(dtorder.Rows[0]["ReceiverMobileEncrypt"].ToString()))
                            {
                                dr["ReceiverMobile"] = dtorder.Rows[0]["ReceiverMobileEncrypt"];
                            }
                            if (!string.IsNullOrWhiteSpace(dtorder.Rows[0]["ReceiverPhoneEncrypt"].ToString()))
                            {
                                dr["ReceiverPhone"] = dtorder.Rows[0]["ReceiverPhoneEncrypt"];
                            }
                            if (!string.IsNullOrWhiteSpace(dtorder.Rows[0]["ReceiverAddressEncrypt"].ToString()))
                            {
                                dr["ReceiverAddress"] = dtorder.Rows[0]["ReceiverAddressEncrypt"];
                            }
                        }
                    }

                    // Applied last, so an "O" or "H" prefix or a manual order forces channel
                    // "OTHERS" whichever branch chose the id.
                    if (strEOrderID.StartsWith("O") || strEOrderID.StartsWith("H") || isManual)
                    {
                        orderChannelsType = "OTHERS";
                    }
                }

	            try
	            {
		            #region 自动获取电子面单号
		            // A request is made only when no waybill record exists for the order;
		            // otherwise nothing is sent and no row is appended.
		            DataTable dtExpressEBill = objExpressEBill.GetExpressEBillByOrderID(RetailOrderID);
		            if (dtExpressEBill.Rows.Count == 0)
		            {
			            string branchCode = dr["BranchCode"].ToString(); //签约网点编号
			            string customerId = dr["KSCustomer_id"].ToString();
			            string warehouseno = dr["Warehouse_No"].ToString();
			            string customerid = dr["Customer_id"].ToString();
			            string cpCode = dr["CpCode"].ToString();
			            string custIDORBranchCode;
			            string custIDORBranchCodeType;
			            // A warehouse number takes precedence: type "2" with Warehouse_No,
			            // otherwise type "1" with Customer_id.
			            if (!string.IsNullOrEmpty(warehouseno))
			            {
				            custIDORBranchCode = warehouseno;
				            custIDORBranchCodeType = "2";
			            }
			            else
			            {
				            custIDORBranchCode = customerid;
				            custIDORBranchCodeType = "1";
			            }

			            string provice = string.Empty;
			            string city = string.Empty;
			            string area = string.Empty;
			            string town = string.Empty;
			            string address = string.Empty;
			            string sfOldCpCode = string.Empty;

			            // Carrier codes found in SFBrandCode after upper-casing and trimming keep
			            // their original value in sfOldCpCode and are replaced by "SF" for the
			            // branch and address lookups.
			            bool isSF = GlobalStaticVariable.SFBrandCode.ContainsKey(cpCode?.ToUpper()?.Trim());
			            //电子面单子母单要放在顺丰的 转换cpcode 不然会取不到id
			            if (isSF)
			            {
				            sfOldCpCode = cpCode;
				            cpCode = "SF";
			            }

			            #region 获取开启电子面单的爱库存店铺
			            DataTable dtdelivery = null;
			            // The enablement lookup can return a different shop id, which replaces
			            // customerId for the address search and the request.
			            DataTable ks2customerStatus = ks_customer.GetWaybillKS2Customer(customerId, PlatformID, "KS2_ISOpenAiKuCunExpressEBill");
			            if (ks2customerStatus == null || ks2customerStatus.Rows.Count == 0)
			            {
				            throw new Exception("未设置开启爱库存电子面单的店铺");
			            }
			            else
			            {
				            customerId = ks2customerStatus.Rows[0]["KSCustomer_ID"].ToString().TrimEnd();
			            }
			            #endregion
			            // An explicit selBranchCode bypasses the configured delivery address; when
			            // a row is found, it also replaces customerId and branchCode.
			            if (!string.IsNullOrEmpty(selBranchCode))
			            {
				            dtdelivery = objExpressEBill.GetAddressByBranchCode(selBranchCode);
			            }
			            else
			            {
				            dtdelivery = objExpressEBill.SelectDeliveryAddress(customerId, custIDORBranchCode, custIDORBranchCodeType, cpCode, nEExpressType, Torvoza.Core.ConvertService.ConvertToString(dr["LogisticsID"]));
			            }

			            if (dtdelivery != null && dtdelivery.Rows.Count > 0)
			            {
				            provice = dtdelivery.Rows[0]["Provice"].ToString();
				            city = dtdelivery.Rows[0]["City"].ToString();
				            area = dtdelivery.Rows[0]["Area"].ToString();
				            town = dtdelivery.Rows[0]["Town"].ToString();
				            address = dtdelivery.Rows[0]["Address"].ToString();
				            customerId = dtdelivery.Rows[0]["KSCustomer_ID"].ToString();
				            branchCode = dtdelivery.Rows[0]["BranchCode"].ToString();
			            }
			            else
			            {
				            // Used only when no stored address was found; an empty result throws,
				            // which the inner catch turns into a -500 row naming the shop and
				            // carrier.
				            DataTable dtWaybillBranch = GetWayBillSearch(customerId, cpCode, sfOldCpCode);
				            if (dtWaybillBranch.Rows.Count == 0)
				            {
					            throw new Exception(string.Format("根据店铺[{0}]的参数，未获取到物流公司[{1}]的签约网点！", customerId, dr["CpCode"].ToString()));
				            }
				            else
				            {
					            provice = dtWaybillBranch.Rows[0]["province"].ToString();
					            city = dtWaybillBranch.Rows[0]["city"].ToString();
					            area = dtWaybillBranch.Rows[0]["district"].ToString();
					            town = dtWaybillBranch.Rows[0]["town"].ToString();
					            address = dtWaybillBranch.Rows[0]["detail"].ToString();

					            // With several branches and a known branchCode, the matching row's
					            // address is used and, since the loop does not break, the last
					            // match wins; otherwise branchCode is taken from the first row.
					            if (dtWaybillBranch.Rows.Count > 1 && !string.IsNullOrEmpty(branchCode))
					            {
						            for (int i = 0; i < dtWaybillBranch.Rows.Count; i++)
						            {
							            string branch_code = Torvoza.Core.ConvertService.ConvertToString(dtWaybillBranch.Rows[i]["branch_code"]);
							            if (branchCode.Trim() != branch_code.Trim())
							            {
								            continue;
							            }
							            else
							            {
								            provice = dtWaybillBranch.Rows[i]["province"].ToString();
								            city = dtWaybillBranch.Rows[i]["city"].ToString();
								            area = dtWaybillBranch.Rows[i]["district"].ToString();
								            town = dtWaybillBranch.Rows[i]["town"].ToString();
								            address = dtWaybillBranch.Rows[i]["detail"].ToString();
							            }
						            }
					            }
					            else
					            {
						            branchCode = dtWaybillBranch.Rows[0]["branch_code"].ToString();
					            }
				            }
			            }

			            // Assigned from the resolved shop id; GetExpressEBill assigns it again
			            // before the request.
			            KSCustomer_ID = customerId;

			            // The same serializer settings are used for the request in
			            // GetOrderWayBill.
			            var settings = new JsonSerializerSettings { ContractResolver = new PropertySortResolver() };

			            string receiver_Address = dr["ReceiverAddress"].ToString();
			            string product_type = null;
			            #region 组装发货人信息
			            // Product code precedence for carrier codes in SFBrandCode: dtSfParam
			            // ExpressType, then the per-order ExpressType when IsUseAloneSFConfig is
			            // set, then LogisticsProductCode, then ProductCode only when
			            // LogisticsProductCode is blank. Example: dtSfParam 1, per-order 2,
			            // LogisticsProductCode empty and ProductCode "5" give 5, and product_type
			            // becomes "5".
			            if (isSF)
			            {
				            if (dtSfParam != null && dtSfParam.Rows.Count > 0)
				            {
					            authOEAId = Torvoza.Core.ConvertService.ConvertToString(dtSfParam.Rows[0]["CustID"]);
				            }
				            var sf_config = sfConfigTable.FirstOrDefault(s => s["RetailOrderID"]?.ToString() == RetailOrderID);
				            if (sf_config != null && Torvoza.Core.ConvertService.ConvertToBool(sf_config["IsUseAloneSFConfig"]))
				            {
					            if (!string.IsNullOrEmpty(Torvoza.Core.ConvertService.ConvertToString(sf_config["ExpressType"])))
					            {
						            intExpressType = Torvoza.Core.ConvertService.ConvertToInt(sf_config["ExpressType"]);
					            }
					            // The per-order CodBank is taken only when PaymentTypeID is 1.
					            if (!string.IsNullOrEmpty(Torvoza.Core.ConvertService.ConvertToString(sf_config["CodBank"])) && Torvoza.Core.ConvertService.ConvertToInt(dr["PaymentTypeID"]) == 1)
					            {
						            strCodBank = Torvoza.Core.ConvertService.ConvertToString(sf_config["CodBank"]);
					            }
				            }
				            var logisticsProductCode = Torvoza.Core.ConvertService.ConvertToString(dr["LogisticsProductCode"]);
				            if (!string.IsNullOrWhiteSpace(logisticsProductCode))
				            {
					            intExpressType = Torvoza.Core.ConvertService.ConvertToInt(logisticsProductCode);
				            }
				            else
				            {
					            if (dataTable.Columns.Contains("ProductCode") && !string.IsNullOrWhiteSpace(Torvoza.Core.ConvertService.ConvertToString(dr["ProductCode"])))
					            {
						            intExpressType = Torvoza.Core.ConvertService.ConvertToInt(dr["ProductCode"]);
					            }
				            }
				            product_type = intExpressType.ToString();
				            if (Torvoza.Core.ConvertService.ConvertToInt(dr["PaymentTypeID"]) == 1)
				            {
				            }
				            if (Torvoza.Core.ConvertService.ConvertToBool(dr["IsInsurance"]))
				            {
				            }
			            }
			            #endregion

			            var jdExpressType = string.Empty;
			            var isJD = false;
			            // The comparison with "jd" is case-sensitive here, while GetOrderWayBill
			            // compares case-insensitively.
			            if (dr["CpCode"].ToString().Trim().Equals("jd"))
			            {
				            isJD = true;
				            // JDExpressType is read first and replaced by LogisticsProductCode or,
				            // failing that, ProductCode; product_type keeps this raw code before
				            // the DouDianJdProductType mapping.
				            if (dataTable.Columns.Contains("JDExpressType"))
				            {
					            jdExpressType = Torvoza.Core.ConvertService.ConvertToString(dr["JDExpressType"]);
				            }
				            //兼容物流公司
				            if (dataTable.Columns.Contains("LogisticsProductCode") && !string.IsNullOrWhiteSpace(Torvoza.Core.ConvertService.ConvertToString(dr["LogisticsProductCode"])))
				            {
					            jdExpressType = Torvoza.Core.ConvertService.ConvertToString(dr["LogisticsProductCode"]);
				            }
				            else if (dataTable.Columns.Contains("ProductCode") && !string.IsNullOrWhiteSpace(Torvoza.Core.ConvertService.ConvertToString(dr["ProductCode"])))
				            {
					            jdExpressType = Torvoza.Core.ConvertService.ConvertToString(dr["ProductCode"]);
				            }
				            product_type = jdExpressType;
				            string jdProductType = string.Empty;
				            // A mapped value replaces jdExpressType; with nothing found at all,
				            // "ed-m-0001" is sent and product_type becomes "1".
				            GlobalStaticVariable.DouDianJdProductType.TryGetValue(jdExpressType.Trim(), out jdProductType);
				            if (!string.IsNullOrWhiteSpace(jdProductType))
				            {
					            jdExpressType = jdProductType;
				            }
				            //默认京东小件货
				            if (string.IsNullOrWhiteSpace(jdExpressType))
				            {
					            jdExpressType = "ed-m-0001";
					            product_type = "1";
				            }
			            }
			            else if (dr["CpCode"].ToString().Trim().ToLower().Equals("debangwuliu"))
			            {
				            //德邦
				            if (!string.IsNullOrWhiteSpace(dr["LogisticsProductCode"].ToString()))
				            {
					            jdExpressType = dr["LogisticsProductCode"].ToString();
				            }
				            else if (!string.IsNullOrWhiteSpace(dr["ProductCode"].ToString()))
				            {
					            jdExpressType = dr["ProductCode"].ToString();
				            }
				            product_type = jdExpressType;
			            }

			            // The request's cpcode is intExpressType as text for carrier codes in
			            // SFBrandCode and jdExpressType otherwise, which stays empty for carriers
			            // other than "jd" and "debangwuliu".
			            var cpcode = isSF ? intExpressType.ToString() : jdExpressType;

			            var requestJson = JsonConvert.SerializeObject(new
			            {
				            wlbBusiVo = new
				            {
					            logisticsInterface = dr["CpCode"].ToString().Trim(),
					            templateCode = dr["KSCustTemplateUrl"].ToString().Trim(),
					            senderInfo = new
					            {
						            senderState = provice,
						            senderCity = city,
						            senderDistrict = area,
						            senderStreet = town,
						            senderAddress = address,
						            senderName = dr["SendPerson"].ToString(),
						            senderPhone = dr["SendPhone"].ToString(),
						            senderMobile = dr["SendMobile"].ToString(),
					            },
					            paramList = new[] {
                                        new {
                                            // strEOrderID is the trade number chosen above: a
                                            // Manual_ID value, OldEOrderID, a merged id, the
                                            // retail order id or the row's own EOrderID.
                                            tradeNo =strEOrderID,
                                            logisticsCode =!isJD?Guid.NewGuid().ToString().Replace("-","").Substring(0,15):strEOrderID.Length> 15 && strEOrderID.Length < 30? Guid.NewGuid().ToString().Replace("-", "").Substring(0,30 - strEOrderID.Length):Guid.NewGuid().ToString().Replace("-","").Substring(0,15),
                                            cpcode = cpcode,
                                            remark =Torvoza.Core.ConvertService.ConvertToString(dr["BuyerRemark"]).Trim(),
                                            receiverInfo = new
                                            {
                                                receiverState = Torvoza.Core.ConvertService.ConvertToString(dr["ReceiverState"]),
                                                receiverCity = Torvoza.Core.ConvertService.ConvertToString(dr["ReceiverCity"]),
                                                receiverDistrict = Torvoza.Core.ConvertService.ConvertToString(dr["ReceiverDistrict"]),
                                                receiverStreet =Torvoza.Core.ConvertService.ConvertToString(dr["ReceiverStreet"]),
                                                receiverAddress = Torvoza.Core.ConvertService.ConvertToString(dr["ReceiverAddress"]),
                                                receiverName = Torvoza.Core.ConvertService.ConvertToString(dr["ReceiverName"]),
                                                receiverMobile = Torvoza.Core.ConvertService.ConvertToString(dr["ReceiverMobile"]), //盲区隐私号
                                                receiverPhone = Torvoza.Core.ConvertService.ConvertToString(dr["ReceiverPhone"])
                                            },
                                            commodityInfo = new[]{
                                                new {
                                                    // Each request carries one commodity line with
                                                    // quantity 1, whatever the order contains.
                                                    commodityName = CommonGlobal.JDSendGoodsName,
                                                    quantity = 1
                                                }
                                            }
                                        }}
				            }
			            }, settings);
			            // GetExpressEBill repeats the enablement check for customerId;
			            // SaveExpressEBill throws on any error status, and the inner catch turns
			            // that into a -500 row.
			            responsejson = GetExpressEBill(customerId, requestJson);
	                    SaveExpressEBill(objExpressEBill, RetailOrderID, customerId, cpCode, responsejson, isSF, dtReturnEBill, product_type);
		            }
	            }
	            catch (Exception exebill)
	            {
			        // responsejson is still null when the failure happens before the API returns,
			        // so the log then receives a null serialization.
			        Torvoza.Common.Dal.Log.Instance.SaveLog("AiKuCunExpressEBill.GetWayCode", exebill, JsonConvert.SerializeObject(responsejson));
			        KS2_ExpressEBill.AppendExpressEBill(dtReturnEBill, RetailOrderID, "", -500, "零售订单[" + RetailOrderID + "] " + exebill.Message);
	            }
	            #endregion
            }
            catch (Exception ex)
            {
                Torvoza.Common.Dal.Log.Instance.SaveLog("AiKuCunExpressEBill.GetWayBillApi", ex);
                strCodBank = "";
                intExpressType = 0;
                KS2_ExpressEBill.AppendExpressEBill(dtReturnEBill, RetailOrderID, "", -500, "零售订单[" + RetailOrderID + "] " + ex.Message);
            }

            #endregion
        }


        /// <summary>
        /// 电子面单获取实体
        /// </summary>
        /// <param name="json"></param>输入的JSON
        /// <returns></returns>
        private createEbillOrdersResponse GetExpressEBill(string ksCustomer_ID, string json)
        {
            #region 校验设置开启爱库存电子面单的信息

            // Checks the id as given without replacing it, then assigns KSCustomer_ID and sends
            // the JSON through the client cached for that id.
            DataTable ks2customerStatus = ks_customer.GetWaybillKS2Customer(ksCustomer_ID, PlatformID, "KS2_ISOpenAiKuCunExpressEBill");
            if (ks2customerStatus == null || ks2customerStatus.Rows.Count == 0)
            {
                throw new Exception("未设置开启爱库存电子面单的店铺");
            }
            KSCustomer_ID = ksCustomer_ID;
            #endregion

            return GetApiClient(ksCustomer_ID).GetWaybillByAiKuCun(json);
        }


        private void SaveExpressEBill(Torvoza.Kingshop.Dal.KS2_ExpressEBill objExpressEBill, string RetailOrderID, string kscustomerId,
                                        string cpCode, createEbillOrdersResponse responsejson, bool isSF, DataTable dtReturnEBill, string product_type)
        {

            // Checks run in order: code must be "00000" and message "成功" ignoring case, then the
            // first errorInfoList entry must have an empty errorMsg, then success must be true;
            // the first failing check throws.
            if (Core.ConvertService.ConvertToString(responsejson.code) != "00000" || !responsejson.message.Equals("成功", StringComparison.InvariantCultureIgnoreCase))
                throw new Exception("爱库存电子面单接口返回异常内容: 异常编号:" + responsejson.code + ", 异常内容:" + responsejson.message);

            if (responsejson.data.errorInfoList != null && responsejson.data.errorInfoList.Length > 0 && responsejson.data.errorInfoList[0].errorMsg.Length > 0)
                throw new Exception("爱库存电子面单接口返回异常内容: 异常编号:" + responsejson.data.errorInfoList[0].errorCode + ", 异常内容:" + responsejson.data.errorInfoList[0].errorMsg);

            if (!responsejson.success)
                throw new Exception("爱库存电子面单接口返回不成功");


            if (responsejson.success)
            {
                // Each returned number is appended with code 0 before its print info is fetched,
                // so the order counts as done even when no print info comes back.
                foreach (var data in responsejson.data.logisticsNoInfoList)
                {
                    string expressNo = data.logisticsNo;
                    KS2_ExpressEBill.AppendExpressEBill(dtReturnEBill, RetailOrderID, expressNo, 0, "");
                    // Print info is requested with the returned logisticsCode and number; only a
                    // non-null, successful result leads to saving.
                    var resultInfo = GetApiClient(kscustomerId).GetPrintInfoByAiKuCun(data.logisticsCode, expressNo);
                    if (resultInfo != null && resultInfo.data != null)
                        if (resultInfo.success)
                        {
                            foreach (var info in resultInfo.data.printInfoList)
                            {
                                // One Save call per print info entry, all under the same order and
                                // number, storing mxEctData together with the shop, the carrier
                                // code used for lookups and product_type.
                                objExpressEBill.Save(RetailOrderID, expressNo, null, "AiKuCun", null, null, null, null, null, info.mxEctData, kscustomerId, cpCode, product_type);
                            }
                        }
                }
            }
        }

        private DataTable GetWayBillSearch(string ksCustomer_ID, string cpCode, string brandCode)
        {
            // Gives the API result the same lower-case column names the callers read from this
            // table, mapping Provice to province, Area to district and Address to detail.
            DataTable dtWaybillBranch = new DataTable();
            dtWaybillBranch.Columns.Add("detail");
            dtWaybillBranch.Columns.Add("district");
            dtWaybillBranch.Columns.Add("city");
            dtWaybillBranch.Columns.Add("province");
            dtWaybillBranch.Columns.Add("town");
            dtWaybillBranch.Columns.Add("branch_code");
            DataSet dsData = GetEbillSubscribesData(ksCustomer_ID, cpCode, brandCode);
            // Only the first row of KS2_WaybillAddress is copied, so the returned table has zero
            // or one row.
            if (dsData != null && dsData.Tables.Count > 0 && dsData.Tables["KS2_WaybillAddress"].Rows.Count > 0)
            {
                DataTable dtAddress = dsData.Tables["KS2_WaybillAddress"];
                DataRow newDRow = dtWaybillBranch.NewRow();
                newDRow["detail"] = Torvoza.Core.ConvertService.ConvertToString(dtAddress.Rows[0]["Address"]);
                newDRow["district"] = Torvoza.Core.ConvertService.ConvertToString(dtAddress.Rows[0]["Area"]);
                newDRow["city"] = Torvoza.Core.ConvertService.ConvertToString(dtAddress.Rows[0]["City"]);
                newDRow["province"] = Torvoza.Core.ConvertService.ConvertToString(dtAddress.Rows[0]["Provice"]);
                newDRow["town"] = Torvoza.Core.ConvertService.ConvertToString(dtAddress.Rows[0]["Town"]);
                newDRow["branch_code"] = Torvoza.Core.ConvertService.ConvertToString(dtAddress.Rows[0]["BranchCode"]);
                dtWaybillBranch.Rows.Add(newDRow);
            }
            return dtWaybillBranch;
        }

        public ApiResult CancelWayBill(string retailOrderID, string UserNo)
        {
            var result = new ApiResult();
            Torvoza.Kingshop.Dal.KS2_ExpressEBill eBill = new Torvoza.Kingshop.Dal.KS2_ExpressEBill();
            // No waybill record for the order returns the ApiResult as constructed, without
            // calling the API.
            var dt = eBill.CancelByOrderID(retailOrderID);
            if (dt == null || dt.Rows.Count == 0) return result;

            // ExpressEBillCpCode, when present, replaces the order's CpCode as the carrier sent to
            // the cancel call.
            string cpcode = dt.Rows[0]["CpCode"].ToString(); //获取物流公司编号
            string exEBillCpCode = Torvoza.Core.ConvertService.ConvertToString(dt.Rows[0]["ExpressEBillCpCode"]);
            if (!string.IsNullOrEmpty(exEBillCpCode))
            {
                cpcode = exEBillCpCode;
            }
            string tradeNo = dt.Rows[0]["EOrderID"].ToString();
            string logisticsCode = dt.Rows[0]["ExpressNo"].ToString();

            string eBillKSCustomer_ID = dt.Rows[0]["KSCustomer_Id"].ToString();
            #region 电子面单子母店铺判断
            // A non-blank ApplyKSCustomer_ID replaces the order's shop, so the cancel goes through
            // the shop that applied for the waybill.
            if (dt.Columns.Contains("ApplyKSCustomer_ID"))
            {
                string selectApplyKSCustomer_ID = dt.Rows[0]["ApplyKSCustomer_ID"].ToString().TrimEnd();
                if (selectApplyKSCustomer_ID.Length > 0)
                {
                    eBillKSCustomer_ID = selectApplyKSCustomer_ID;
                }
            }
            #endregion
            #region 获取开启电子面单的爱库存店铺
            DataTable ks2customerStatus = ks_customer.GetWaybillKS2Customer(eBillKSCustomer_ID, PlatformID, "KS2_ISOpenAiKuCunExpressEBill");
            if (ks2customerStatus == null || ks2customerStatus.Rows.Count == 0)
            {
                result.Code = -1;
                result.Msg = "未设置开启爱库存电子面单的店铺";
                return result;
            }
            #endregion


            KSCustomer_ID = eBillKSCustomer_ID;
            // Depends on the assignment just above, since apiClient reads KSCustomer_ID; the
            // stored ExpressNo is the number cancelled.
            var cancelResult = apiClient.CancelWayBillByAiKuCun(cpcode, logisticsCode);

            //操作失败！
            if ((cancelResult.code != "00000") || (cancelResult.message != "成功") || (!cancelResult.success))
            {
                result.Code = -1;
                result.Msg = "取消失败；异常编码:" + cancelResult.code + " 异常内容:" + cancelResult.message;
            }
            return result;
        }

        #region 下载地址
        /// <summary>
        /// 下载地址
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public ApiResult DownloadBranchAccount(ExpressEBillInfo info)
        {
            // Starts at Code 1 and changes only on failure; nothing is saved when the API yields
            // no branches or addresses.
            var result = new ApiResult { Code = 1 };

            Torvoza.Kingshop.Dal.KS2_ExpressEBill ks2_EBill = new Torvoza.Kingshop.Dal.KS2_ExpressEBill();
            string cpCode = info.CpCode;

            string brandCode = string.Empty;
            // For carrier codes in SFBrandCode the original code becomes the brand code and "SF"
            // is queried, as in GetWayBillApi.
            bool isSF = GlobalStaticVariable.SFBrandCode.ContainsKey(cpCode?.ToUpper()?.Trim());
            //顺丰的子母件 要用真实的cpcode 下载地址
            if (isSF)
            {
                brandCode = cpCode;
                cpCode = "SF";
            }
            DataSet dsData = GetEbillSubscribesData(info.KSCustomer_ID, cpCode, brandCode);
            // Saving requires rows in the data set's first table and in KS2_WaybillAddress;
            // otherwise Code -1 with a message naming the shop and the queried carrier.
            if (dsData != null && dsData.Tables[0].Rows.Count > 0 && dsData.Tables["KS2_WaybillAddress"].Rows.Count > 0)
            {
                ks2_EBill.SaveWaybillBranchAndAddress(dsData);
            }
            else
            {
                result.Code = -1;
                result.Msg = string.Format("根据店铺[{0}]的参数，未获取到物流公司[{1}]的签约网点！", info.KSCustomer_ID, cpCode);
                return result;
            }
            return result;
        }
        #endregion

        public ApiLogisticsInfoResult GetOrderWayBill(OrderExpressEBillInfo info)
        {
            // Projects info.Data onto an anonymous type with branchCode, senderName, senderMobile
            // and TemplateUrl; this method reads branchCode and TemplateUrl from it, and the
            // sender fields in the request come from info.
            var infoData = Torvoza.Kingshop.Commons.CustomConvert.ObjToAnonymousType(info.Data, new { branchCode = "", senderName = "", senderMobile = "", TemplateUrl = "" });

            string custIDORBranchCode;
            string custIDORBranchCodeType;
            if (!string.IsNullOrEmpty(info.Warehouse_No))
            {
                custIDORBranchCode = info.Warehouse_No;
                custIDORBranchCodeType = "2";
            }
            else
            {
                custIDORBranchCode = info.Customer_id;
                custIDORBranchCodeType = "1";
            }

            // Code 0 and Id set to BillID; only the catch below changes Code, to -500.
            var apiInfoResult = (new ApiLogisticsInfoResult { Code = 0, Id = info.BillID });

            string cpCode = info.CpCode;
            string sfOldCpCode = string.Empty;
            bool isSF = GlobalStaticVariable.SFBrandCode.ContainsKey(cpCode?.ToUpper()?.Trim());
            //电子面单子母单要放在顺丰的 转换cpcode 不然会取不到id
            if (isSF)
            {
                sfOldCpCode = cpCode;
                cpCode = "SF";
            }

            #region 获取开启电子面单的爱库存店铺
            // A missing enablement, like a missing branch further down, is thrown rather than
            // returned in apiInfoResult, because both happen before the try.
            DataTable ks2customerStatus = ks_customer.GetWaybillKS2Customer(info.KsCustomerID, PlatformID, "KS2_ISOpenAiKuCunExpressEBill");
            if (ks2customerStatus == null || ks2customerStatus.Rows.Count == 0)
            {
                //没有进行业务设置
                throw new Exception("未设置开启爱库存电子面单的店铺");
            }
            else
            {
                info.KsCustomerID = ks2customerStatus.Rows[0]["KSCustomer_ID"].ToString().TrimEnd();
            }
            #endregion

            Torvoza.Kingshop.Dal.KS2_ExpressEBill objExpressEBill = new Torvoza.Kingshop.Dal.KS2_ExpressEBill();

            DataTable dtdelivery = null;

            // A branch code given in info is tried first; when it yields no row,
            // SelectDeliveryAddress is used with the warehouse-or-customer choice made above.
            if (!string.IsNullOrEmpty(info.CustIDORBranchCode))
            {
                dtdelivery = objExpressEBill.GetAddressByBranchCode(info.CustIDORBranchCode);
            }

            string provice, city, area, town, address;
            if (dtdelivery == null || dtdelivery.Rows.Count <= 0)
            {

                #region APP方式调用 按2.8设置处理数据
                dtdelivery = objExpressEBill.SelectDeliveryAddress(info.KsCustomerID, custIDORBranchCode, custIDORBranchCodeType, cpCode, nEExpressType, info.LogisticsCode);
            }
            if (dtdelivery != null && dtdelivery.Rows.Count > 0)
            {
                provice = dtdelivery.Rows[0]["Provice"].ToString();
                city = dtdelivery.Rows[0]["City"].ToString();
                area = dtdelivery.Rows[0]["Area"].ToString();
                town = dtdelivery.Rows[0]["Town"].ToString();
                address = dtdelivery.Rows[0]["Address"].ToString();
                info.KsCustomerID = dtdelivery.Rows[0]["KSCustomer_ID"].ToString();

                // When a stored address is found, its BrandCode replaces the original carrier code
                // kept in sfOldCpCode, defaulting to "".
                if (isSF)
                {
                    sfOldCpCode = Kingshop.Commons.CustomConvert.ToString(dtdelivery.Rows[0]["BrandCode"], "");
                }

                #endregion
            }
            else
            {
                #region 传统接口方式调用
                // Falls back to the API through GetWayBillSearch; with several branches, the one
                // matching infoData.branchCode wins, the last match if there are several.
                DataTable dtWaybillBranch = GetWayBillSearch(info.KsCustomerID, cpCode, sfOldCpCode);
                if (dtWaybillBranch.Rows.Count == 0)
                {
                    throw new Exception(string.Format("根据店铺[{0}]的参数，未获取到物流公司[{1}]的签约网点！", info.KsCustomerID, cpCode));
                }

                provice = dtWaybillBranch.Rows[0]["province"].ToString();
                city = dtWaybillBranch.Rows[0]["city"].ToString();
                area = dtWaybillBranch.Rows[0]["district"].ToString();
                town = dtWaybillBranch.Rows[0]["town"].ToString();
                address = dtWaybillBranch.Rows[0]["detail"].ToString();

                if (dtWaybillBranch.Rows.Count > 1 && !string.IsNullOrEmpty(infoData.branchCode))
                {
                    for (int i = 0; i < dtWaybillBranch.Rows.Count; i++)
                    {
                        string branch_code = Torvoza.Core.ConvertService.ConvertToString(dtWaybillBranch.Rows[i]["branch_code"]);
                        if (infoData.branchCode.Trim() != branch_code.Trim())
                        {
                            continue;
                        }
                        else
                        {
                            provice = dtWaybillBranch.Rows[i]["province"].ToString();
                            city = dtWaybillBranch.Rows[i]["city"].ToString();
                            area = dtWaybillBranch.Rows[i]["district"].ToString();
                            town = dtWaybillBranch.Rows[i]["town"].ToString();
                            address = dtWaybillBranch.Rows[i]["detail"].ToString();
                        }
                    }
                }
                #endregion
            }


            // The resolved shop id; GetExpressEBill assigns it again, and the later print-info
            // call through apiClient uses it.
            KSCustomer_ID = info.KsCustomerID;
            var settings = new JsonSerializerSettings { ContractResolver = new PropertySortResolver() };

            var eOrderID = info.BillID;
            // Compared ignoring case; unlike GetWayBillApi, logisticsInterface below is this
            // cpCode after the "SF" substitution.
            var isJD = cpCode.Equals("jd", StringComparison.InvariantCultureIgnoreCase);
            #region 组装发货人信息

            var requestJson = JsonConvert.SerializeObject(new
            {
                wlbBusiVo = new
                {
                    logisticsInterface = cpCode.Trim(),
                    templateCode = infoData.TemplateUrl.Trim(),
                    senderInfo = new
                    {
                        senderState = provice,
                        senderCity = city,
                        senderDistrict = area,
                        senderStreet = town,
                        senderAddress = address,
                        senderName = info.SendName,
                        senderPhone = info.SendPhone,
                        senderMobile = info.SendMobile,
                    },
                    paramList = new[] {
                                        new {
                                            // BillID serves as the trade number, and the carrier
                                            // product code is info.ProductCode as given.
                                            tradeNo =eOrderID,
                                            logisticsCode = !isJD ? Guid.NewGuid().ToString().Replace("-", "").Substring(0, 15):
                                                            (eOrderID.Length> 15 && eOrderID.Length < 30 ? Guid.NewGuid().ToString().Replace("-", "").Substring(0, 30 - eOrderID.Length):Guid.NewGuid().ToString().Replace("-","").Substring(0,15)),
                                            cpcode = info.ProductCode,
                                            receiverInfo = new
                                            {
                                                receiverState = Core.ConvertService.ConvertToString(info.ReceiverState),
                                                receiverCity = Core.ConvertService.ConvertToString(info.ReceiverCity),
                                                receiverDistrict = Core.ConvertService.ConvertToString(info.ReceiverDistrict),
                                                receiverStreet = Core.ConvertService.ConvertToString(info.ReceiverStreet),
                                                receiverAddress = Core.ConvertService.ConvertToString(info.ReceiverAddress),
                                                receiverName = Core.ConvertService.ConvertToString(info.ReceiverName),
                                                receiverMobile = Core.ConvertService.ConvertToString(info.ReceiverMobile),
                                                receiverPhone = Core.ConvertService.ConvertToString(info.ReceiverPhone),
                                            },
                                            commodityInfo = new[]{
                                                new {
                                                    commodityName =CommonGlobal.JDSendGoodsName,
                                                    quantity = 1
                                                }
                                            }
                                        }}
                }
            }, settings);
            #endregion


            createEbillOrdersResponse responsejson = null;
            #region 分配电子面单号
            try
            {
                responsejson = GetExpressEBill(info.KsCustomerID, requestJson);
                // The same three checks as SaveExpressEBill, except that code is compared without
                // conversion to string.
                if (responsejson.code != "00000" || !responsejson.message.Equals("成功", StringComparison.InvariantCultureIgnoreCase))
                    throw new Exception("爱库存电子面单接口返回异常内容: 异常编号:" + responsejson.code + ", 异常内容:" + responsejson.message);

                if (responsejson.data.errorInfoList != null && responsejson.data.errorInfoList.Length > 0 && responsejson.data.errorInfoList[0].errorMsg.Length > 0)
                    throw new Exception("爱库存电子面单接口返回异常内容: 异常编号:" + responsejson.data.errorInfoList[0].errorCode + ", 异常内容:" + responsejson.data.errorInfoList[0].errorMsg);

                if (!responsejson.success)
                    throw new Exception("爱库存电子面单接口返回不成功");

                if (responsejson.success)
                {
                    // Nothing is written to the database here; if several numbers or print entries
                    // come back, the last one overwrites PrintData, ResultData and ExpressNo.
                    foreach (var data in responsejson.data.logisticsNoInfoList)
                    {
                        string expressNo = data.logisticsNo;
                        var resultInfo = apiClient.GetPrintInfoByAiKuCun(data.logisticsCode, expressNo);
                        if (resultInfo != null && resultInfo.data != null)
                            if (resultInfo.success)
                            {
                                foreach (var _info in resultInfo.data.printInfoList)
                                {
                                    apiInfoResult.PrintData = _info.mxEctData;
                                    apiInfoResult.ResultData = Newtonsoft.Json.JsonConvert.SerializeObject(responsejson);
                                    apiInfoResult.ExpressNo = expressNo;
                                }
                            }
                    }
                }

            }
            catch (Exception ex)
            {
                // The exception text goes in front of any earlier Msg, and responsejson is null in
                // the log when the request itself failed.
                Torvoza.Common.Dal.Log.Instance.SaveLog("AiKuCunExpressEBill.GetOrderWayBill", ex, JsonConvert.SerializeObject(responsejson));

                apiInfoResult.Code = -500;
                apiInfoResult.Msg = "获取电子面单号异常， " + ex.Message + apiInfoResult.Msg;
            }

            #endregion

            return apiInfoResult;
        }

        public System.Data.DataTable GetWaybillInfos(System.Data.DataTable retailOrderTable)
        {
            DataTable dtReturnEBill = null;

            // Returns null for every input.
            return dtReturnEBill;
        }

        ///<summary>
        ///生成签名
        /// </summary>
        /// <param name="parameters">请求参数</param>
        /// <param name="app_Secret">POST访问的私钥</param>
        /// <param name="signMethod">加密方式 md5、hmac、hmac-sha256</param>
        /// <returns></returns>
        private static string GetSign( //调用签名
            IDictionary<string, string> parameters, string app_Secret, string signMethod)
        {
            // Parameters are sorted by key with ordinal comparison and concatenated as key then
            // value, skipping empty keys or values. "md5" wraps the string with the secret on both
            // sides; "hmac" and "hmac-sha256" key HMAC-MD5 or HMAC-SHA256 with the secret and add
            // nothing; any other method string falls to MD5 with the secret appended only at the
            // end. Example: {b:"2", a:"1"} with "md5" and secret S hashes "Sa1b2S". The hash is
            // written as two lower-case hex digits per byte, 32 characters for MD5 and 64 for
            // SHA-256.
            IDictionary<string, string> sortedParams = new SortedDictionary<string, string>(parameters, StringComparer.Ordinal);
            StringBuilder query = new StringBuilder();
            if ("md5".Equals(signMethod)) //根据加密方式获取签名字符串
            {
                query.Append(app_Secret);
            }
            foreach (KeyValuePair<string, string> param in sortedParams)
            {
                if (!string.IsNullOrEmpty(param.Key) && !string.IsNullOrEmpty(param.Value))
                {
                    query.Append(param.Key).Append(param.Value);
                }
            }
            byte[] bytes;
            if ("hmac".Equals(signMethod))  //生成加密对象
            {
                HMACMD5 hmac = new HMACMD5(System.Text.Encoding.UTF8.GetBytes(app_Secret));
                bytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(query.ToString()));
            }
            else if ("hmac-sha256".Equals(signMethod))
            {
                HMACSHA256 hmac = new HMACSHA256(System.Text.Encoding.UTF8.GetBytes(app_Secret));
                bytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(query.ToString()));
            }
            else
            {
                query.Append(app_Secret);
                MD5 md5 = MD5.Create();
                bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(query.ToString()));
            }
            StringBuilder result = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                result.Append(bytes[i].ToString("x2"));
            }
            return result.ToString();
        }

        /// <summary>
        /// 获取开启电子面单信息
        /// </summary>
        /// <param name="sKsCustomer_ID">爱库存店铺编号</param>
        /// <returns></returns>
        public DataSet GetEbillSubscribesData(string sKsCustomer_ID, string cpCode, string brandCode)
        {
            Torvoza.Kingshop.Dal.KS2_ExpressEBill ks2_EBill = new Torvoza.Kingshop.Dal.KS2_ExpressEBill();
            // Starts from the tables GetWaybillBranchAndAddress returns and adds the API's
            // branches to them; a null or unsuccessful response returns those tables unchanged.
            DataSet dsData = ks2_EBill.GetWaybillBranchAndAddress();
            KSCustomer_ID = sKsCustomer_ID;
            // The true argument and brandCode are passed as given; brandCode is empty unless the
            // caller replaced a carrier code from SFBrandCode.
            GetEbillSubscribesResponse result = GetApiClient(sKsCustomer_ID).GetEbillSubscribes(cpCode, true, brandCode);
            if (result != null && result.data != null)
            {
                if (result.success)
                {
                    EbillSubscribesConvertDataRowToDataTable(dsData, result, sKsCustomer_ID);
                }
            }
            return dsData;
        }

        private void EbillSubscribesConvertDataRowToDataTable(DataSet dsData, GetEbillSubscribesResponse pageResult, string sKsCustomer_ID)
        {
            string sBranchCode = string.Empty;
            string sCpCode = string.Empty;
            if (pageResult != null && pageResult.data != null)
            {
                if (pageResult.success)
                {
                    // Both tables must exist in dsData under these names, since rows are added to
                    // them directly.
                    DataTable dtBranch = dsData.Tables["KS2_WaybillBranch"];
                    DataTable dtAddress = dsData.Tables["KS2_WaybillAddress"];
                    foreach (var d in pageResult.data)
                    {
                        sCpCode = Torvoza.Core.ConvertService.ConvertToString(d.logisticsCode).Trim();
                        foreach (var data in d.netSiteList)
                        {
                            sBranchCode = Torvoza.Core.ConvertService.ConvertToString(data.netSiteCode).Trim();
                            // A branch row is added only if none exists with the same shop,
                            // carrier and branch code, compared trimmed and ignoring case, so
                            // repeated downloads do not duplicate branches; new rows start with
                            // Quantity 0, AllocatedQty 0 and an empty BrandCode.
                            if (!dtBranch.AsEnumerable().Any(r => Torvoza.Core.ConvertService.ConvertToString(r["KSCustomer_ID"]).Trim().Equals(sKsCustomer_ID.Trim(), StringComparison.InvariantCultureIgnoreCase) &&
                                                                  Torvoza.Core.ConvertService.ConvertToString(r["CpCode"]).Trim().Equals(sCpCode.Trim(), StringComparison.InvariantCultureIgnoreCase) &&
                                                                  Torvoza.Core.ConvertService.ConvertToString(r["BranchCode"]).Trim().Equals(sBranchCode.Trim(), StringComparison.InvariantCultureIgnoreCase)))
                            {
                                DataRow dBranch = dtBranch.NewRow();
                                dBranch["KSCustomer_ID"] = sKsCustomer_ID;
                                dBranch["CpCode"] = sCpCode;
                                dBranch["BranchCode"] = sBranchCode;
                                dBranch["BranchName"] = Torvoza.Core.ConvertService.ConvertToString(data.netSiteName).Trim();
                                dBranch["Quantity"] = 0;
                                dBranch["AllocatedQty"] = 0;
                                dBranch["EExpressType"] = nEExpressType;
                                dBranch["BrandCode"] = string.Empty;
                                dtBranch.Rows.Add(dBranch);
                            }
                            // Address rows have no duplicate check: two net sites with the same
                            // code give one branch row but two address rows, and only
                            // DownloadBranchAccount persists them.
                            DataRow dRow = dtAddress.NewRow();
                            dRow["KSCustomer_ID"] = sKsCustomer_ID;
                            dRow["CpCode"] = sCpCode;
                            dRow["BranchCode"] = sBranchCode;
                            dRow["Provice"] = Torvoza.Core.ConvertService.ConvertToString(data.senderProvince).Trim();
                            dRow["City"] = Torvoza.Core.ConvertService.ConvertToString(data.senderCity).Trim();
                            dRow["Area"] = Torvoza.Core.ConvertService.ConvertToString(data.senderDistrict).Trim();
                            dRow["Town"] = Torvoza.Core.ConvertService.ConvertToString(data.senderStreet).Trim();
                            dRow["Address"] = Torvoza.Core.ConvertService.ConvertToString(data.senderAddress).Trim();
                            dtAddress.Rows.Add(dRow);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 取消电子面单
        /// </summary>
        /// <param name="ksCustomer_ID">店铺编号</param>
        /// <param name="retailOrderID">零售订单号</param>
        /// <param name="eOrderID">订单号</param>
        /// <param name="cpCode">物流公司编码</param>
        /// <param name="waybillCode">快递单号</param>
        /// <returns></returns>
        public ApiResult CancelWayBill(string ksCustomer_ID, string retailOrderID, string eOrderID, string cpCode, string waybillCode)
        {
            var result = new ApiResult();
            // Code 0 means success; only the enablement check and a failed API result set -1.
            result.Code = 0;

            #region 获取开启电子面单的爱库存店铺
            DataTable ks2customerStatus = ks_customer.GetWaybillKS2Customer(ksCustomer_ID, PlatformID, "KS2_ISOpenAiKuCunExpressEBill");
            if (ks2customerStatus == null || ks2customerStatus.Rows.Count == 0)
            {
                result.Code = -1;
                result.Msg = "未设置开启抖音电子面单的店铺";
                return result;
            }
            #endregion

            KSCustomer_ID = ksCustomer_ID;
            // Only cpCode and waybillCode are sent; success needs code "00000", message "成功" and
            // success true together.
            var apiResult = apiClient.CancelWayBillByAiKuCun(cpCode, waybillCode);
            if ((apiResult.code != "00000") || (apiResult.message != "成功") || (!apiResult.success))
            {
                result.Code = -1;
                result.Msg = "取消失败；异常编码:" + apiResult.code + " 异常内容:" + apiResult.message;
            }
            return result;
        }
    }
}
