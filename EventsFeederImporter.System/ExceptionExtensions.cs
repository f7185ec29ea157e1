/*
 * Flattens an exception chain into one comma-separated string, with the innermost message first.
 */
using System;
using System.Linq;

namespace System
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// 按次序获取到异常的所有消息，包括内部异常的
        /// </summary>
        public static String GetMesages(this Exception pObjException)
        {
            if (pObjException?.InnerException != null)
            {
                // Recursion puts inner text first: outer "A" of type IOException wrapping "B"
                // gives "B,A,IOException", and the innermost adds no type name.
                return String.Join(",", new string[]{ pObjException.InnerException.GetMesages(),
                    pObjException.Message??"",
                    pObjException.GetType().Name});
            }
            return pObjException?.Message??"";
        }
    }
}
