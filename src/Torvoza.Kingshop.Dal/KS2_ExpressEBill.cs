/*
 * Data access for electronic waybills (e-bills): reading the orders, logistics settings and sender
 * data needed to request them, finding the branch and sender addresses to ship from, storing and
 * cancelling issued e-bills, and replacing a shop's downloaded branches and addresses. Branch data
 * is loaded into the empty, named tables from GetWaybillBranchAndAddress and written back by
 * SaveWaybillBranchAndAddress in one transaction. AppendExpressEBill lets several threads add rows
 * to one shared result table.
 */
using System;
using System.Data;
using System.Linq;
using Torvoza.Common.Dal;
using Torvoza.Core;

namespace Torvoza.Kingshop.Dal
{
    public class KS2_ExpressEBill
    {
        /// <summary>
        /// Every address row comes with its branch, matched on shop, CpCode and BranchCode; the
        /// LEFT JOIN keeps an address with no branch, with a null BrandCode. Callers append their
        /// own WHERE clause, which the trailing space separates.
        /// </summary>
        private const string AddressSelect = "SELECT a.Provice, a.City, a.Area, a.Town, a.Address, a.KSCustomer_ID, a.BranchCode, b.BrandCode FROM KS2_WaybillAddress a " +
            "LEFT JOIN KS2_WaybillBranch b ON b.KSCustomer_ID = a.KSCustomer_ID AND b.CpCode = a.CpCode AND b.BranchCode = a.BranchCode ";

        /// <summary>
        /// 获取电子面单用的订单信息：订单、收货人、物流公司电子面单设置、店铺发件人
        /// </summary>
        public DataTable SelectByOrderID(DataTable orderTable)
        {
            // Each RetailOrderID becomes one parameter whose placeholder uses the same index:
            // three rows give "IN (@p0, @p1, @p2)". An empty input gives "IN (NULL)", which SQLite
            // never matches, so the result is an empty table.
            var ids = orderTable.AsEnumerable().Select(r => (object)r["RetailOrderID"].ConvertToString()).ToArray();
            return DbHelper.Query("SELECT o.*, l.CpCode, l.TemplateUrl, l.KSCustTemplateUrl, l.BranchCode, l.ProductCode, c.SendPerson, c.SendPhone, c.SendMobile, c.AccessThridPartType " +
                "FROM KS2_RetailOrder o LEFT JOIN KS2_Logistics l ON l.LogisticsID = o.LogisticsID LEFT JOIN KS2_Customer c ON c.KSCustomer_ID = o.KSCustomer_ID " +
                "WHERE o.RetailOrderID IN (" + string.Join(", ", ids.Select((id, i) => "@p" + i).DefaultIfEmpty("NULL")) + ") ORDER BY o.RetailOrderID", ids);
        }

        /// <summary>
        /// 订单未取消的电子面单
        /// </summary>
        public DataTable GetExpressEBillByOrderID(string retailOrderId)
        {
            // E-bills flagged by CancelByOrderID are left out.
            return DbHelper.Query("SELECT * FROM KS2_ExpressEBill WHERE RetailOrderID = @p0 AND IsCancel = 0", retailOrderId);
        }

        /// <summary>
        /// 网点的发件地址
        /// </summary>
        public DataTable GetAddressByBranchCode(string branchCode)
        {
            return DbHelper.Query(AddressSelect + "WHERE a.BranchCode = @p0", branchCode);
        }

        /// <summary>
        /// 店铺保存的物流公司发件地址
        /// </summary>
        public DataTable SelectDeliveryAddress(string ksCustomerId, string custIDORBranchCode, string custIDORBranchCodeType, string cpCode, int eExpressType, string logisticsId)
        {
            // Filters only on shop, CpCode and the branch's EExpressType; because the WHERE clause
            // tests a branch column, addresses with no matching branch are dropped despite the
            // LEFT JOIN.
            return DbHelper.Query(AddressSelect + "WHERE a.KSCustomer_ID = @p0 AND a.CpCode = @p1 AND b.EExpressType = @p2", ksCustomerId, cpCode, eExpressType);
        }

        /// <summary>
        /// 取消订单的电子面单，返回取消的面单信息
        /// </summary>
        public DataTable CancelByOrderID(string retailOrderId)
        {
            // The active e-bills are read newest first before being flagged, so the returned rows
            // list exactly the bills being cancelled; the select and the update are separate
            // statements, each on its own connection.
            DataTable dt = DbHelper.Query("SELECT l.CpCode, e.CpCode AS ExpressEBillCpCode, o.EOrderID, e.ExpressNo, o.KSCustomer_ID AS KSCustomer_Id, e.KSCustomer_ID AS ApplyKSCustomer_ID " +
                "FROM KS2_ExpressEBill e JOIN KS2_RetailOrder o ON o.RetailOrderID = e.RetailOrderID LEFT JOIN KS2_Logistics l ON l.LogisticsID = o.LogisticsID " +
                "WHERE e.RetailOrderID = @p0 AND e.IsCancel = 0 ORDER BY e.ID DESC", retailOrderId);
            DbHelper.Execute("UPDATE KS2_ExpressEBill SET IsCancel = 1 WHERE RetailOrderID = @p0", retailOrderId);
            return dt;
        }

        /// <summary>
        /// 空的网点表 KS2_WaybillBranch（Tables[0]）与地址表 KS2_WaybillAddress
        /// </summary>
        public DataSet GetWaybillBranchAndAddress()
        {
            var ds = new DataSet();
            foreach (string table in new[] { "KS2_WaybillBranch", "KS2_WaybillAddress" })
            {
                // "WHERE 0" is always false in SQLite, so each table has the real columns and no
                // rows, and DbHelper.Query therefore types every column as string. The table name
                // is what SaveWaybillBranchAndAddress uses to find the tables and to choose the
                // insert target.
                DataTable dt = DbHelper.Query("SELECT * FROM " + table + " WHERE 0");
                dt.TableName = table;
                ds.Tables.Add(dt);
            }
            return ds;
        }

        /// <summary>
        /// 替换店铺这些物流公司的网点和地址
        /// </summary>
        public void SaveWaybillBranchAndAddress(DataSet ds)
        {
            DbHelper.InTransaction(exec =>
            {
                // Each distinct shop and CpCode pair in the branch table has its branches and
                // addresses deleted before any insert; the pairs come from the branch table only.
                foreach (var key in ds.Tables["KS2_WaybillBranch"].AsEnumerable().Select(r => new { shop = r["KSCustomer_ID"].ConvertToString(), cp = r["CpCode"].ConvertToString() }).Distinct())
                {
                    exec("DELETE FROM KS2_WaybillBranch WHERE KSCustomer_ID = @p0 AND CpCode = @p1", new object[] { key.shop, key.cp });
                    exec("DELETE FROM KS2_WaybillAddress WHERE KSCustomer_ID = @p0 AND CpCode = @p1", new object[] { key.shop, key.cp });
                }
                // Every row of every table in the set is inserted into the table of the same name,
                // after all deletes and within the same transaction, so a failure leaves the old
                // branches and addresses unchanged.
                foreach (DataTable dt in ds.Tables)
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        DalCommon.InsertRow(exec, dt.TableName, row);
                    }
                }
            });
        }

        /// <summary>
        /// 保存电子面单（本平台不返回分拣、集包、短地址信息，不保存）
        /// </summary>
        public void Save(string retailOrderId, string expressNo, string parentExpressNo, string source, string sortCode, string packageCenterCode, string packageCenterName,
            string shortAddressCode, string shortAddressName, string printData, string ksCustomerId, string cpCode, string productType)
        {
            // Values are bound by position as @p0 to @p7; CreateTime is local time.
            DbHelper.Execute("INSERT INTO KS2_ExpressEBill (RetailOrderID, ExpressNo, Source, PrintData, KSCustomer_ID, CpCode, ProductType, CreateTime) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
                retailOrderId, expressNo, source, printData, ksCustomerId, cpCode, productType, DateTime.Now);
        }

        /// <summary>
        /// 结果表加一行（多线程调用）
        /// </summary>
        public static void AppendExpressEBill(DataTable dtReturnEBill, string retailOrderId, string expressNo, int code, string msg)
        {
            // The table itself is the lock, so threads never write to it at the same time; values
            // are added by position, so the table needs four columns in the order retail order ID,
            // express number, code, message.
            lock (dtReturnEBill)
            {
                dtReturnEBill.Rows.Add(retailOrderId, expressNo, code, msg);
            }
        }
    }
}
