/*
 * Saves downloaded retail orders in two steps. InsertTempByEntity collects orders under a batch
 * key in a process-wide dictionary. SaveByTemp later takes that batch out and writes each order
 * and its goods rows inside one DbHelper transaction. DalCommon builds INSERT ... SELECT
 * statements whose positional @p0, @p1 ... values follow the column order, with an optional WHERE
 * that can suppress the row.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Torvoza.Common.Dal;
using Torvoza.Kingshop.Entity;

namespace Torvoza.Kingshop.Dal
{
    internal static class DalCommon
    {
        /// <summary>
        /// INSERT 语句，参数依次为 @p0、@p1 ...；有条件时只在条件成立时插入
        /// </summary>
        public static string InsertSql(string table, IList<string> columns, string condition = null)
        {
            // SELECT is used instead of VALUES so a WHERE can stop the row. For example, table T,
            // columns [A, B] and condition "X" give "INSERT INTO T (A, B) SELECT @p0, @p1 WHERE
            // X", which inserts nothing when X is false.
            return "INSERT INTO " + table + " (" + string.Join(", ", columns) + ") SELECT " + string.Join(", ", columns.Select((c, i) => "@p" + i)) + (condition == null ? "" : " WHERE " + condition);
        }

        /// <summary>
        /// 按行的列插入
        /// </summary>
        public static void InsertRow(Func<string, object[], int> exec, string table, DataRow row)
        {
            var columns = row.Table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            // ItemArray is in the same order as the table's columns, so value N binds to @pN.
            exec(InsertSql(table, columns), row.ItemArray);
        }

        /// <summary>
        /// 按实体的简单属性插入，返回插入行数；条件中以 @属性名 引用属性值
        /// </summary>
        public static int InsertEntity(Func<string, object[], int> exec, string table, object entity, string condition = null)
        {
            // Keeps properties that are not generic or are Nullable<T>. List properties such as
            // order goods are left out, while DateTime? is kept.
            var names = entity.GetType().GetProperties().Where(p => !p.PropertyType.IsGenericType || Nullable.GetUnderlyingType(p.PropertyType) != null).Select(p => p.Name).ToList();
            // Rewrites each @Name in the condition to that property's position, e.g. @EOrderID
            // becomes @p2 when EOrderID is the third kept property.
            condition = condition == null ? null : Regex.Replace(condition, @"@(\w+)", m => "@p" + names.IndexOf(m.Groups[1].Value));
            return exec(InsertSql(table, names, condition), names.Select(n => entity.GetType().GetProperty(n).GetValue(entity)).ToArray());
        }
    }

    public class KS2_RetailOrderProcess : NewDal.KS2_RetailOrderProcess
    {
        /// <summary>
        /// 下载的订单按批次暂存
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<KS2_RetailOrderInfo>> _tempOrders = new ConcurrentDictionary<string, List<KS2_RetailOrderInfo>>();

        /// <summary>
        /// 暂存下载的订单（含明细）
        /// </summary>
        public void InsertTempByEntity(KS2_RetailOrderInfo order, string guid)
        {
            var list = _tempOrders.GetOrAdd(guid, g => new List<KS2_RetailOrderInfo>());
            lock (list)
            {
                list.Add(order);
            }
        }

        /// <summary>
        /// 暂存订单保存为零售订单，店铺已有的平台订单号不重复添加，然后清除暂存
        /// </summary>
        public void SaveByTemp(string guid, string ksCustomerId)
        {
            List<KS2_RetailOrderInfo> list;
            // Removing the batch before writing means a repeated call with the same guid finds
            // nothing and returns, and the batch is not kept if the transaction throws.
            if (!_tempOrders.TryRemove(guid, out list))
            {
                return;
            }
            DbHelper.InTransaction(exec =>
            {
                foreach (var order in list)
                {
                    // Set before the insert so the value is both stored and matched by
                    // @KSCustomer_ID in the duplicate check.
                    order.KSCustomer_ID = ksCustomerId;
                    //店铺已有该平台订单号时不插入
                    if (DalCommon.InsertEntity(exec, "KS2_RetailOrder", order, "NOT EXISTS (SELECT 1 FROM KS2_RetailOrder WHERE KSCustomer_ID = @KSCustomer_ID AND EOrderID = @EOrderID)") == 0)
                    {
                        continue;
                    }
                    foreach (var goods in order.KS2_RetailOrderGoods ?? new List<KS2_RetailOrderGoodsInfo>())
                    {
                        DalCommon.InsertEntity(exec, "KS2_RetailOrderGoods", goods);
                        // Goods entities carry no RetailOrderID. After each insert, the new goods
                        // row (last_insert_rowid) is linked to the highest RetailOrderID in
                        // KS2_RetailOrder within the same transaction.
                        exec("UPDATE KS2_RetailOrderGoods SET RetailOrderID = (SELECT MAX(RetailOrderID) FROM KS2_RetailOrder) WHERE ID = last_insert_rowid()", null);
                    }
                }
            });
        }

        /// <summary>
        /// 更新零售订单的操作状态
        /// </summary>
        public void UpdataOperatorStatusByEOrderID(string retailOrderId, int status)
        {
            // Filters on RetailOrderID; retailOrderId binds to @p0 and status to @p1 by argument
            // order.
            DbHelper.Execute("UPDATE KS2_RetailOrder SET OperatorStatus = @p1 WHERE RetailOrderID = @p0", retailOrderId, status);
        }
    }
}
