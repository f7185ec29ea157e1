/*
 * Stand-in for the Topshelf.Serilog integration, which no package registry serves: routes
 * Topshelf's own log lines to a Serilog logger through Topshelf's HostLogger.UseLogger.
 */
using System;
using Serilog.Events;
using Topshelf.HostConfigurators;
using Topshelf.Logging;

namespace Topshelf
{
    public static class SerilogConfiguratorExtensions
    {
        public static void UseSerilog(this HostConfigurator configurator, Serilog.ILogger logger)
        {
            HostLogger.UseLogger(new SerilogLoggerConfigurator(logger));
        }

        class SerilogLoggerConfigurator : HostLoggerConfigurator, LogWriterFactory
        {
            readonly Serilog.ILogger _logger;

            public SerilogLoggerConfigurator(Serilog.ILogger logger) => _logger = logger;

            public LogWriterFactory CreateLogWriterFactory() => this;
            public LogWriter Get(string name) => new SerilogLogWriter(_logger.ForContext("SourceContext", name));
            public void Shutdown() { }
        }

        class SerilogLogWriter : LogWriter
        {
            readonly Serilog.ILogger _logger;

            public SerilogLogWriter(Serilog.ILogger logger) => _logger = logger;

            static LogEventLevel ToLevel(LoggingLevel level) =>
                level == LoggingLevel.Fatal ? LogEventLevel.Fatal
                : level == LoggingLevel.Error ? LogEventLevel.Error
                : level == LoggingLevel.Warn ? LogEventLevel.Warning
                : level == LoggingLevel.Info ? LogEventLevel.Information
                : LogEventLevel.Debug;

            public void Log(LoggingLevel level, object obj) => Log(level, obj, null);
            public void Log(LoggingLevel level, object obj, Exception exception)
            {
                if (level != LoggingLevel.None)
                    _logger.Write(ToLevel(level), exception, "{Message:l}", obj);
            }
            public void Log(LoggingLevel level, LogWriterOutputProvider messageProvider)
            {
                if (_logger.IsEnabled(ToLevel(level))) Log(level, messageProvider());
            }
            public void LogFormat(LoggingLevel level, IFormatProvider formatProvider, string format, params object[] args) => Log(level, string.Format(formatProvider, format, args));
            public void LogFormat(LoggingLevel level, string format, params object[] args) => Log(level, string.Format(format, args));

            public bool IsDebugEnabled => _logger.IsEnabled(LogEventLevel.Debug);
            public bool IsInfoEnabled => _logger.IsEnabled(LogEventLevel.Information);
            public bool IsWarnEnabled => _logger.IsEnabled(LogEventLevel.Warning);
            public bool IsErrorEnabled => _logger.IsEnabled(LogEventLevel.Error);
            public bool IsFatalEnabled => _logger.IsEnabled(LogEventLevel.Fatal);

            public void Debug(object obj) => Log(LoggingLevel.Debug, obj);
            public void Debug(object obj, Exception exception) => Log(LoggingLevel.Debug, obj, exception);
            public void Debug(LogWriterOutputProvider messageProvider) => Log(LoggingLevel.Debug, messageProvider);
            public void DebugFormat(IFormatProvider formatProvider, string format, params object[] args) => LogFormat(LoggingLevel.Debug, formatProvider, format, args);
            public void DebugFormat(string format, params object[] args) => LogFormat(LoggingLevel.Debug, format, args);
            public void Info(object obj) => Log(LoggingLevel.Info, obj);
            public void Info(object obj, Exception exception) => Log(LoggingLevel.Info, obj, exception);
            public void Info(LogWriterOutputProvider messageProvider) => Log(LoggingLevel.Info, messageProvider);
            public void InfoFormat(IFormatProvider formatProvider, string format, params object[] args) => LogFormat(LoggingLevel.Info, formatProvider, format, args);
            public void InfoFormat(string format, params object[] args) => LogFormat(LoggingLevel.Info, format, args);
            public void Warn(object obj) => Log(LoggingLevel.Warn, obj);
            public void Warn(object obj, Exception exception) => Log(LoggingLevel.Warn, obj, exception);
            public void Warn(LogWriterOutputProvider messageProvider) => Log(LoggingLevel.Warn, messageProvider);
            public void WarnFormat(IFormatProvider formatProvider, string format, params object[] args) => LogFormat(LoggingLevel.Warn, formatProvider, format, args);
            public void WarnFormat(string format, params object[] args) => LogFormat(LoggingLevel.Warn, format, args);
            public void Error(object obj) => Log(LoggingLevel.Error, obj);
            public void Error(object obj, Exception exception) => Log(LoggingLevel.Error, obj, exception);
            public void Error(LogWriterOutputProvider messageProvider) => Log(LoggingLevel.Error, messageProvider);
            public void ErrorFormat(IFormatProvider formatProvider, string format, params object[] args) => LogFormat(LoggingLevel.Error, formatProvider, format, args);
            public void ErrorFormat(string format, params object[] args) => LogFormat(LoggingLevel.Error, format, args);
            public void Fatal(object obj) => Log(LoggingLevel.Fatal, obj);
            public void Fatal(object obj, Exception exception) => Log(LoggingLevel.Fatal, obj, exception);
            public void Fatal(LogWriterOutputProvider messageProvider) => Log(LoggingLevel.Fatal, messageProvider);
            public void FatalFormat(IFormatProvider formatProvider, string format, params object[] args) => LogFormat(LoggingLevel.Fatal, formatProvider, format, args);
            public void FatalFormat(string format, params object[] args) => LogFormat(LoggingLevel.Fatal, format, args);
        }
    }
}
