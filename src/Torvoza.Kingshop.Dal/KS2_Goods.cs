/*
 * Data access for online goods and stock sync. KS2_StockSync computes the quantity each online SKU
 * of a shop may show, optionally only for given barcodes. KS2_OnlineGoods provides an empty table
 * of the download shape, upserts downloaded goods keyed by shop and WebBarcodeNum, removes SKUs
 * missing from a full download, and saves uploaded quantities. KS2_OnlineGoodsRelate replaces a
 * shop's relate rows wholesale. Each write batch runs in one DbHelper transaction, so it is saved
 * completely or not at all.
 */
using System.Data;
using System.Linq;
using Torvoza.Common.Dal;
using Torvoza.Core;

namespace Torvoza.Kingshop.Dal
{
    public class KS2_StockSync
    {
        /// <summary>
        /// 店铺线上商品的可同步库存：现有库存减去店铺未发货零售订单的数量；传入条码表时只取其中的条码
        /// </summary>
        public DataSet GetKSStock(string ksCustomerId, DataTable dtBarcode)
        {
            // Quantity is stock minus this shop's order lines for the barcode with OperatorStatus
            // other than 5: stock 10 and 3 ordered gives 7; a missing KS2_Stock row counts as 0,
            // so 2 ordered gives -2.
            string sql = "SELECT g.WebBarcodeNum AS webBarcodeNum, g.BarCode AS Barcode, g.WebGoods_No, g.WebGoods_Name, g.WebQuantity, " +
                "IFNULL(s.Quantity, 0) - IFNULL((SELECT SUM(og.Quantity) FROM KS2_RetailOrderGoods og JOIN KS2_RetailOrder o ON o.RetailOrderID = og.RetailOrderID " +
                "WHERE o.KSCustomer_ID = g.KSCustomer_ID AND o.OperatorStatus <> 5 AND og.BarCode = g.BarCode), 0) AS Quantity " +
                "FROM KS2_OnlineGoods g LEFT JOIN KS2_Stock s ON s.Barcode = g.BarCode WHERE g.KSCustomer_ID = @p0";
            var args = new object[] { ksCustomerId }.ToList();
            // A null table means every SKU of the shop; an empty table produces "IN (NULL)" and so
            // no rows.
            if (dtBarcode != null)
            {
                args.AddRange(dtBarcode.AsEnumerable().Select(r => (object)r["Barcode"].ConvertToString()));
                // The shop is @p0, so barcode placeholders start at @p1: two barcodes give "IN
                // (@p1, @p2)".
                sql += " AND g.BarCode IN (" + string.Join(", ", Enumerable.Range(1, args.Count - 1).Select(i => "@p" + i).DefaultIfEmpty("NULL")) + ")";
            }
            var ds = new DataSet();
            ds.Tables.Add(DbHelper.Query(sql + " ORDER BY g.WebBarcodeNum", args.ToArray()));
            return ds;
        }
    }

    public class KS2_OnlineGoods
    {
        private const string Columns = "KSCustomer_ID, BarCode, WebGoods_No, WebGoods_Name, WebGoodsNum, WebBarcodeNum, Heavy, GoodsStatus, CanAutoOnSale, WebQuantity, Price, Properties";

        /// <summary>
        /// 线上商品下载表（空）
        /// </summary>
        public DataTable CreateOnlineGoodsTB()
        {
            // "WHERE 0" returns the columns with no rows, and DbHelper.Query types each of them as
            // string.
            return DbHelper.Query("SELECT " + Columns + " FROM KS2_OnlineGoods WHERE 0");
        }

        /// <summary>
        /// 按店铺和平台SKU新增或更新；全量下载后删除平台已不存在的商品
        /// </summary>
        public void SaveOnLineGoods(DataTable dtOnlineGoods, bool fullDownload)
        {
            // Split from the same constant as the select, so column order, insert columns and
            // parameter order all line up.
            var columns = Columns.Split(',').Select(c => c.Trim()).ToList();
            // On a clash of KSCustomer_ID and WebBarcodeNum the existing row gets every column but
            // the first (KSCustomer_ID) from the incoming values; SQLite requires a unique index
            // or key on those two columns for this ON CONFLICT target.
            string sql = DalCommon.InsertSql("KS2_OnlineGoods", columns, "1") + " ON CONFLICT (KSCustomer_ID, WebBarcodeNum) DO UPDATE SET " +
                string.Join(", ", columns.Skip(1).Select(c => c + " = excluded." + c));
            DbHelper.InTransaction(exec =>
            {
                foreach (DataRow row in dtOnlineGoods.Rows)
                {
                    // Values are read by column name, so the input table needs every column in
                    // Columns, as CreateOnlineGoodsTB provides.
                    exec(sql, columns.Select(c => row[c]).ToArray());
                }
                // Only shops that appear in the download are pruned: with S1, S2, S3 stored and
                // S1, S3 downloaded, S2 is deleted; the SKU placeholders start at @p1 after the
                // shop at @p0.
                if (fullDownload)
                {
                    foreach (var shop in dtOnlineGoods.AsEnumerable().GroupBy(r => r["KSCustomer_ID"].ConvertToString()))
                    {
                        var skus = shop.Select(r => (object)r["WebBarcodeNum"].ConvertToString()).ToList();
                        exec("DELETE FROM KS2_OnlineGoods WHERE KSCustomer_ID = @p0 AND WebBarcodeNum NOT IN (" + string.Join(", ", skus.Select((s, i) => "@p" + (i + 1))) + ")",
                            new object[] { shop.Key }.Concat(skus).ToArray());
                    }
                }
            });
        }

        /// <summary>
        /// 保存上传成功的线上库存
        /// </summary>
        public void UpdateWebQuantity(string ksCustomerId, DataTable dtUploadSucceed)
        {
            // Each row updates one SKU, and a row with no match changes nothing; parameters bind
            // by name, so @p2 can come before @p1 in the SQL text.
            DbHelper.InTransaction(exec =>
            {
                foreach (DataRow row in dtUploadSucceed.Rows)
                {
                    exec("UPDATE KS2_OnlineGoods SET WebQuantity = @p2, LastSyncQuantity = @p3 WHERE KSCustomer_ID = @p0 AND WebBarcodeNum = @p1",
                        new object[] { ksCustomerId, row["WebBarcodeNum"], row["WebQuantity"], row["LastSyncQuantity"] });
                }
            });
        }
    }

    public class KS2_OnlineGoodsRelate
    {
        /// <summary>
        /// 线上商品关联表（空）
        /// </summary>
        public DataTable GetPDDOnlineGoodsRelateEmpty()
        {
            // "WHERE 0" yields the relate columns with no rows.
            return DbHelper.Query("SELECT KSCustomer_ID, SkuOuterID, WebGoods_No, WebGoods_Name, WebGoodsNum, WebBarcodeNum, Heavy, GoodsStatus, CanAutoOnSale, WebQuantity, Price, SkuProperties FROM KS2_OnlineGoodsRelate WHERE 0");
        }

        /// <summary>
        /// 替换店铺的线上商品关联
        /// </summary>
        public void Save(string ksCustomerId, DataTable dtRelate)
        {
            DbHelper.InTransaction(exec =>
            {
                // The delete and the inserts share one transaction, so an empty table clears the
                // shop's relations and a failed insert keeps the old ones.
                exec("DELETE FROM KS2_OnlineGoodsRelate WHERE KSCustomer_ID = @p0", new object[] { ksCustomerId });
                foreach (DataRow row in dtRelate.Rows)
                {
                    DalCommon.InsertRow(exec, "KS2_OnlineGoodsRelate", row);
                }
            });
        }
    }
}
