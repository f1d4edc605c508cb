/*
 * Reads the given columns of every row of a table into a one-table DataSet through DbHelper.Query,
 * with no filter or parameters.
 */
using System.Data;

namespace Torvoza.Common.Dal
{
    public static class Commons
    {
        /// <summary>
        /// 读取整张表的指定列
        /// </summary>
        public static DataSet GetTableData(string tableName, string columns)
        {
            var ds = new DataSet();
            ds.Tables.Add(DbHelper.Query("SELECT " + columns + " FROM " + tableName));
            return ds;
        }
    }
}
