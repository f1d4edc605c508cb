/*
 * Pushes a customer's local stock quantities for online SKUs to a remote platform in batches of
 * 30, writes one stock log entry per SKU, and stores the quantities that were accepted.
 * UpLoadStock first deducts stock held by orders and loads the rows to sync, then hands each batch
 * to the private UploadStock. Each batch adds its accepted rows to one shared table, which is
 * written back once all batches are done. Progress goes into a shared dictionary under a key that
 * is removed in a finally block. The API info and client are created lazily and are cleared
 * whenever KSCustomer_ID changes.
 */
using Newtonsoft.Json;
using Torvoza.Common;
using Torvoza.Core;
using Torvoza.Kingshop.Api.Common;
using Torvoza.Kingshop.Api.Interface;
using Torvoza.Kingshop.Commons;
using Torvoza.Kingshop.NewDal;
using Torvoza.Kingshop.SafeController.KingshopSql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;


namespace Torvoza.Kingshop.Api.AiKuCun
{
	public class Stock:IStock
	{
		/// <summary>
		/// 客户ID（更换店铺时重新获取接口信息）
		/// </summary>
		public string KSCustomer_ID { get { return _KSCustomer_ID; } set { _KSCustomer_ID = value; _apiInfo = null; _apiClient = null; } }
		/// <summary>
		/// Backing field; set it only through KSCustomer_ID so the cached API info and client are
		/// reset with it.
		/// </summary>
		private string _KSCustomer_ID;

		/// <summary>
		/// One log data-access object per instance, used for every SaveStockLog call.
		/// </summary>
		private readonly NewDal.KS2_StockLog _dalKS2_StockLog = new NewDal.KS2_StockLog();

		private ApiInfo _apiInfo;

		/// <summary>
		/// Loaded on first use for the current KSCustomer_ID and cached until the customer changes.
		/// </summary>
		private ApiInfo apiInfo
		{
			get
			{
				if (_apiInfo == null)
				{
					_apiInfo = new Common.Common().GetApiInfo(this.KSCustomer_ID);
				}
				return _apiInfo;
			}
		}
		private ApiClient2 _apiClient;

		/// <summary>
		/// Built from apiInfo on first use, so a new customer also gets a new client.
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

		public Stock() { }

		/// <summary>
		/// Assigns through the property so the lazy caches start empty.
		/// </summary>
		public Stock(string _KSCustomer_ID) { this.KSCustomer_ID = _KSCustomer_ID; }
		/// <summary>
		/// dtBarcode is the list of barcodes to sync; null means an automatic sync of whatever
		/// GetKSStock returns.
		/// </summary>
		public void UpLoadStock(DataTable dtBarcode)
		{
            String progressKey = "";
            try
            {
                //进度统计
                int barcodeNum = 0;
                // The progress key is the first row's "guid" value if that column exists, or a new
                // Guid otherwise; it stays empty when dtBarcode is null or has no rows.
                if (dtBarcode != null &&
                    dtBarcode.Rows.Count>0)
                {
                    barcodeNum = dtBarcode.Rows.Count;
                    if (dtBarcode.Columns.Contains("guid"))
                    { progressKey = dtBarcode.Rows[0]["guid"].ToString(); }
                    else
                    { progressKey = Guid.NewGuid().ToString(); }
                }

                double progress = 0;
                // Progress is counted in barcode units, not percent: for 50 barcodes, preparation
                // adds 10 and uploading spreads 40 over the batches, ending at 50.
                double preparationAccount = 0.2 * barcodeNum;
                double uploadSyncAccont = 0.8 * barcodeNum;

                //发布库存前减库存，把订单库存先下了
                Common.Common common = new Common.Common();
                common.StockInventoryBeforeDownOrder(new Order(), KSCustomer_ID);


                DataSet dsReal = new Dal.KS2_StockSync().GetKSStock(this.KSCustomer_ID, dtBarcode);
                progress = progress + preparationAccount;
                CommonGlobal.AddOrUpdateStockProgressDic(progressKey, (int)Math.Floor(progress));

               

                if (dsReal.Tables.Count > 0)
                {
                    bool IsAutoUpdate = false;
                    // A null dtBarcode is logged as an automatic sync, and any other input as a
                    // manual one.
                    if (dtBarcode == null) { IsAutoUpdate = true; }

                    double progressAddTemp = 0;
                    if (dsReal.Tables[0].Rows.Count > 0)
                    {
                        //每次上传的进度
                        progressAddTemp = uploadSyncAccont / dsReal.Tables[0].Rows.Count;
                    }
                    else
                    {
                        progress = progress + uploadSyncAccont;
                        CommonGlobal.AddOrUpdateStockProgressDic(progressKey, (int)Math.Floor(progress));
                    }
                    //每个批次上传30条
                    int UploadNum = 0;
                    // The rows are sent in slices of 30. For 65 rows, UploadNum 0, 1 and 2 send
                    // 30, 30 and 5 rows, and the loop stops at 3 because 90 is not below 65.
                    int uploadCountOfBatch = 30;
                    var rows = dsReal.Tables[0].Rows.Cast<DataRow>();
                    // Collects accepted SKUs across all batches; it is passed by ref and filled by
                    // UploadStock.
                    DataTable dtUploadSucceed = new DataTable();
                    dtUploadSucceed.Columns.Add("WebBarcodeNum");
                    dtUploadSucceed.Columns.Add("WebQuantity");
                    dtUploadSucceed.Columns.Add("LastSyncQuantity");
                    dtUploadSucceed.Columns.Add("Barcode");
                    while (UploadNum * uploadCountOfBatch < rows.Count())
                    {
                        List<DataRow> uploadRowsTemp = rows.Skip(UploadNum * uploadCountOfBatch).Take(uploadCountOfBatch).ToList();
                        UploadStock(ref dtUploadSucceed, uploadRowsTemp, IsAutoUpdate);
                        progress = progress + progressAddTemp * uploadRowsTemp.Count;
                        CommonGlobal.AddOrUpdateStockProgressDic(progressKey, (int)Math.Floor(progress));
                        UploadNum++;
                    }
                    // Runs once after every batch and stores only the rows the platform accepted.
                    new Dal.KS2_OnlineGoods().UpdateWebQuantity(this.KSCustomer_ID, dtUploadSucceed);
                }
            }
            finally
            {
                if (!string.IsNullOrEmpty(progressKey))
                {
                    CommonGlobal.RemoveStockProgressDic(progressKey);
                }
            }

		}

		/// <summary>
		/// 上传库存
		/// </summary>
		private void UploadStock(ref DataTable dtUploadSucceed, List<DataRow> uploadRowsTemp, bool IsAutoUpdate)
		{
            // Stays true unless the response carries skuInfos; the finally block then logs every
            // row of the batch as failed.
            Boolean hasNoData = true;

			var stocklog = new Entity.KS2_StockLog()
			{
				FailMessage = "同步库存成功!",
				IsSuccess = true,
				KSCustomer_ID = this.KSCustomer_ID,
				SyncType = IsAutoUpdate ? "自动同步" : "手工同步"
				
			};
			try
			{
				// Negative quantities are set to 0 in the source rows themselves, so the upload,
				// the log's UpdateQuantity and the stored quantities all see 0.
				uploadRowsTemp.ForEach(t =>
				{
				    if (t["Quantity"].ConvertToInt() < 0)
				    {
				        t["Quantity"] = 0;
				    }
				});

			    // Sends one (webBarcodeNum, quantity) pair per row of the batch.
			    string result = apiClient.UpdateSkuStock(0,
			        uploadRowsTemp.Select(
			            t => new Tuple<string, int>(t["webBarcodeNum"].ConvertToString(), t["Quantity"].ConvertToInt())).ToList());
			    // The JSON response is mapped onto this anonymous template, and only these fields
			    // are read.
			    var resultObj = CustomConvert.JsonToAnonymousType(result, new
			    {
                    code="",
                    success=false,
                    message="",
                    data=new { skuInfos=new []{new
                        {
                        resultType =0,
                        id=0,
                        stockId=0,
                        resultDesc="",
                        skuId="",
                        sku="",
                        stockwarningValue=0,
                        barcode=""
                        }
                    }}
			    });
                // A failure for the whole call ends the batch here; hasNoData is still true, so
                // the finally block logs each row with this code and message.
                if (resultObj.success == false)
                {
                    stocklog.IsSuccess = false;
                    stocklog.FailMessage = "同步库存失败，原因：" + resultObj.code + ":" + resultObj.message;
                    return;
                }


                if (resultObj.data != null && resultObj.data.skuInfos!=null)
                {
                    hasNoData = false;
                    foreach (var skuInfo in resultObj.data.skuInfos)
                    {
                        var dr = uploadRowsTemp.Where(t => t["webBarcodeNum"].ConvertToString() == skuInfo.skuId).FirstOrDefault();

                        // One log object is reused and filled again for each SKU before it is
                        // saved, so each save writes the current values.
                        stocklog.LastUpdateTime = DateTime.Now;
                        stocklog.Barcode = dr["Barcode"].ConvertToString();
                        stocklog.OnlineQuantity = dr["WebQuantity"].ConvertToInt();
                        stocklog.UpdateQuantity = dr["Quantity"].ConvertToInt();
                        stocklog.WebGoods_Name = dr["WebGoods_Name"].ConvertToString();
                        stocklog.WebGoods_No = dr["WebGoods_No"].ConvertToString();

                        // A resultType of 0 counts as accepted: the sent quantity is recorded both
                        // as WebQuantity and as LastSyncQuantity.
                        if (skuInfo.resultType == 0)
                        {
                            var tempdr = dtUploadSucceed.NewRow();
                            tempdr["WebBarcodeNum"] = dr["webBarcodeNum"].ConvertToString();
                            tempdr["WebQuantity"] = dr["Quantity"].ConvertToInt();
                            tempdr["LastSyncQuantity"] = dr["Quantity"].ConvertToInt();
                            tempdr["Barcode"] = dr["Barcode"].ConvertToString();
                            dtUploadSucceed.Rows.Add(tempdr);
                            stocklog.IsSuccess = true;
                            stocklog.FailMessage = "同步库存成功!";
                            //保存日志
                            _dalKS2_StockLog.SaveStockLog(stocklog);
                        }
                        else
                        {
                            stocklog.IsSuccess = false;
                            stocklog.FailMessage = "同步库存失败，原因：" + skuInfo.resultDesc;
                            //保存日志
                            _dalKS2_StockLog.SaveStockLog(stocklog);
                        }
                    }
                    
                }
			}
			catch (Exception ex)
			{
				// The exception text is logged per row only if it happened before skuInfos was
				// read, that is while hasNoData is still true.
				stocklog.IsSuccess = false;
				stocklog.FailMessage = "同步库存失败，原因：" + ex.ToString();

			}
			finally
			{
                if (!stocklog.IsSuccess && hasNoData)
				{
					uploadRowsTemp.ForEach(t =>
					{


						stocklog.LastUpdateTime = DateTime.Now;
						stocklog.Barcode = t["Barcode"].ConvertToString();
						stocklog.OnlineQuantity = t["WebQuantity"].ConvertToInt();
						stocklog.UpdateQuantity = t["Quantity"].ConvertToInt();
						stocklog.WebGoods_Name = t["WebGoods_Name"].ConvertToString();
						stocklog.WebGoods_No = t["WebGoods_No"].ConvertToString();

						//保存日志
						_dalKS2_StockLog.SaveStockLog(stocklog);
					});
				}
			}
		}

		/// <summary>
		/// The O2O variant is not available for this platform.
		/// </summary>
		public void UpO2oLoadStock(string O2oCustomerID, DataTable dtBarcode)
		{
			throw new NotSupportedException();
		}
	}
}
