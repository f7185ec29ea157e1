/*
 * Wraps Serilog calls so each entry starts with the calling member's name, filled in by the
 * compiler through caller-info attributes, and for all levels but information also the source file
 * and line. The verbose overloads first ask IsEnabled, so nothing is formatted or turned into JSON
 * while that level is off. The Object overload and the static one serialize their argument through
 * Jsonize. Error and fatal entries may carry an exception, which is logged as JSON after the main
 * message.
 */
using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using Serilog;

namespace System
{
    /// <summary>
    /// 基于trace,重新再抽象特化
    /// </summary>
    public static class Traze
    {
        public static void PVerbose(this ILogger pObjLog, String param,
            [CallerMemberName]String name = null,
            [CallerFilePath]string sourceFilePath = "",
            [CallerLineNumber]int sourceLineNumber = 0)
        {
            if (pObjLog.IsEnabled(Serilog.Events.LogEventLevel.Verbose))
            {
                // The {3} slot is appended only for a non-null param, so a null argument leaves
                // the text as "at name path line".
                pObjLog.Verbose("at {0} {1} {2}" + (param == null ? "" : " {3}"), name, sourceFilePath, sourceLineNumber, param);
            }
        }

        public static void PVerbose(this ILogger pObjLog, Object param = null,
            [CallerMemberName]String name = null,
            [CallerFilePath]string sourceFilePath = "",
            [CallerLineNumber]int sourceLineNumber = 0)
        {
            if (pObjLog.IsEnabled(Serilog.Events.LogEventLevel.Verbose))
            {
                pObjLog.Verbose("at {0} {1} {2}" + (param == null ? "" : " {3}"),
                    name, sourceFilePath, sourceLineNumber, param.Jsonize());
            }
        }

        /// <summary>
        /// The same as the overload above, written to the global Log.Logger.
        /// </summary>
        public static void PVerbose(Object param = null,
            [CallerMemberName]String name = null,
            [CallerFilePath]string sourceFilePath = "",
            [CallerLineNumber]int sourceLineNumber = 0)
        {
            // Param is typed Object here, so this binds to the Object overload, and a string
            // argument is logged through Jsonize, which returns it via ToString.
            PVerbose(Log.Logger, param, name, sourceFilePath, sourceLineNumber);
        }

        public static void PInfo(this ILogger pObjLog, String param = null,
            [CallerMemberName]String name = null)
        {
            pObjLog.Information("at {0}" + (param == null ? "" : " {1}"), name, param);
        }


        public static void PError(this ILogger pObjLog, String param = null, Exception ex = null,
            [CallerMemberName]String name = null,
            [CallerFilePath]string sourceFilePath = "",
            [CallerLineNumber]int sourceLineNumber = 0)
        {
            pObjLog.Error("at {0} {1} {2}" + (param == null ? "" : " {3}"), name, sourceFilePath, sourceLineNumber, param);
            if (ex != null)
            {
                // The exception's type and body go out at Verbose, so with a higher minimum level
                // only the error line appears.
                pObjLog.Verbose(ex.GetType().Jsonize());
                pObjLog.Verbose(ex.Jsonize());
            }
        }

        public static void PFatal(this ILogger pObjLog, String param = null, Exception ex = null,
         [CallerMemberName]String name = null,
         [CallerFilePath]string sourceFilePath = "",
         [CallerLineNumber]int sourceLineNumber = 0)
        {
            pObjLog.Fatal("at {0} {1} {2}" + (param == null ? "" : " {3}"), name, sourceFilePath, sourceLineNumber, param);
            if (ex != null)
            {
                // Unlike PError, the exception details share the Fatal level with the main
                // message.
                pObjLog.Fatal(ex.Jsonize());
            }
        }
    }
}
