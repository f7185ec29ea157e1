/*
 * Turns an object into JSON for logging without ever throwing: value types and strings come back
 * through ToString, null stays null, and a serialization failure yields the exception's message.
 */
using System;
using Newtonsoft.Json;

namespace System
{
    public static class JsonExtensions
    {
        /// <summary>
        /// 生成Json，如果出错返回错误信息
        /// </summary>
        public static String Jsonize<T>(this T pObj, Formatting formatting = Formatting.Indented) where T : class
        {
            try
            {
                if (pObj != null)
                {
                    // The runtime type is checked because T may be object holding a boxed value,
                    // and the lowercased name compare catches String.
                    if (!pObj.GetType().IsValueType && pObj.GetType().Name.ToLower() != "string")
                    {
                        var lObjSettings = new JsonSerializerSettings();
                        lObjSettings.Formatting = formatting;
                        lObjSettings.NullValueHandling = NullValueHandling.Include;
                        // Ignoring reference loops lets graphs with back-references serialize
                        // instead of failing.
                        lObjSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
                        lObjSettings.DateFormatHandling = DateFormatHandling.IsoDateFormat;
                        lObjSettings.DateTimeZoneHandling = DateTimeZoneHandling.Local;
                        return Newtonsoft.Json.JsonConvert.SerializeObject(pObj, lObjSettings);
                    }
                    else
                    {
                        return pObj.ToString();
                    }
                }
                return null;
            }
            catch (Exception ex)
            {
                // Callers get the message in place of JSON and cannot tell the two apart by type.
                return ex.Message;
            }
        }
    }
}
