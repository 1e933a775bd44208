using System;
using System.Collections.Concurrent;
using log4net;

namespace Braribex.Vita.Core.Log
{
    /// <summary>
    /// Per-class logger over log4net; the optional method tag prefixes the message.
    /// </summary>
    public class Logger
    {
        private static readonly ConcurrentDictionary<Type, Logger> Instances = new ConcurrentDictionary<Type, Logger>();

        private readonly ILog _log;

        private Logger(Type loggableClass)
        {
            _log = LogManager.GetLogger(loggableClass);
        }

        public static Logger GetInstance(Type loggableClass)
        {
            return Instances.GetOrAdd(loggableClass ?? typeof(Logger), t => new Logger(t));
        }

        public void Debug(string msg, string method = null)
        {
            _log.Debug(Format(msg, method));
        }

        public void Info(string msg, string method = null)
        {
            _log.Info(Format(msg, method));
        }

        public void Warn(string msg, string method = null)
        {
            _log.Warn(Format(msg, method));
        }

        public void Error(string msg, string method = null)
        {
            _log.Error(Format(msg, method));
        }

        public void Error(string msg, Exception e, string method = null)
        {
            _log.Error(Format(msg, method), e);
        }

        public void Fatal(string msg, string method = null)
        {
            _log.Fatal(Format(msg, method));
        }

        private static string Format(string msg, string method)
        {
            return string.IsNullOrEmpty(method) ? msg : "[" + method + "] " + msg;
        }
    }
}
