/*
 * Conversion helpers: JSON to the type of a template object, so anonymous types can be targets;
 * scalar wrappers that defer to ConvertService; and a DataRow copier.
 */
using System.Data;
using Newtonsoft.Json;
using Torvoza.Core;

namespace Torvoza.Kingshop.Commons
{
    public static class CustomConvert
    {
        /// <summary>
        /// JSON 按模板对象的类型反序列化
        /// </summary>
        public static T JsonToAnonymousType<T>(string json, T template)
        {
            return JsonConvert.DeserializeAnonymousType(json, template);
        }

        /// <summary>
        /// 对象按模板对象的类型转换，字符串按 JSON 处理
        /// </summary>
        public static T ObjToAnonymousType<T>(object value, T template)
        {
            // A string is taken as JSON text as it is. Anything else is serialized first, so its
            // members map onto the template's by name.
            return JsonToAnonymousType(value as string ?? JsonConvert.SerializeObject(value), template);
        }

        public static bool ToBool<T>(T value)
        {
            return ConvertService.ConvertToBool(value);
        }

        public static string ToJson(this object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static string ToString(object value)
        {
            return ConvertService.ConvertToString(value);
        }

        public static string ToString(object value, string defaultValue)
        {
            string text = ConvertService.ConvertToString(value);
            // Null, DBNull and "" all give defaultValue, while whitespace is returned unchanged.
            return text == "" ? defaultValue : text;
        }

        public static int ToInt32(object value)
        {
            return ConvertService.ConvertToInt(value);
        }

        /// <summary>
        /// 复制一行（放入克隆的表中），供工作线程修改
        /// </summary>
        public static DataRow CopyDataRow(this DataRow row)
        {
            // Clone copies only the schema, so the new table is empty and the imported row becomes
            // Rows[0], detached from the source table.
            DataTable table = row.Table.Clone();
            table.ImportRow(row);
            return table.Rows[0];
        }
    }
}
