/*
 * Converts between objects and JSON with JavaScriptSerializer, raising its maximum length to
 * Int32.MaxValue so large payloads are not rejected. Both methods log errors through Trace and
 * return a fallback instead of throwing.
 */
using System;
using System.Diagnostics;
using System.Web.Script.Serialization;

namespace AutoUpdate.Utils
{
    internal class JsonHelper
    {
        /// <summary>
        /// 反序列化json成object
        /// </summary>
        /// <typeparam name="T">object类型</typeparam>
        /// <param name="json">json字符串</param>
        /// <returns>object</returns>
        public static T Deserialize<T>(String json)
        {
            try
            {
                JavaScriptSerializer js = new JavaScriptSerializer();

                js.MaxJsonLength = Int32.MaxValue;

                return js.Deserialize<T>(json);
            }
            catch (Exception e)
            {
                Trace.TraceError("Json deserialize error:{0}", e.Message);
                Trace.TraceError("Stack trace:{0}", e.StackTrace);
                // default(T) is null for reference types, so callers cannot tell a failed parse
                // from a JSON null.
                return default(T);
            }
        }

        /// <summary>
        /// 把object序列化为Json字符串
        /// </summary>
        /// <param name="jsonObject">json对象</param>
        /// <returns>序列化字符串</returns>
        public static String Serialize(Object jsonObject)
        {
            try
            {
                JavaScriptSerializer js = new JavaScriptSerializer();

                js.MaxJsonLength = Int32.MaxValue;

                return js.Serialize(jsonObject);
            }
            catch (Exception e)
            {
                Trace.TraceError("Json serialize error:{0}", e.Message);
                Trace.TraceError("Stack trace:{0}", e.StackTrace);
                // A null return means serialization failed, since even a null object serializes to
                // the text null.
                return null;
            }
        }
    }
}
