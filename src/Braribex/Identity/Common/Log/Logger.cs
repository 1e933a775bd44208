using System;
using log4net;

namespace Braribex.Identity.Common.Log
{
    /// <summary>
    /// Format-style logger over log4net: "{0}" placeholders; an Exception given as the last
    /// argument is also logged with its stack.
    /// </summary>
    public class Logger
    {
        private readonly ILog _log;

        private Logger(Type type)
        {
            _log = LogManager.GetLogger(type);
        }

        public static Logger GetInstance(Type type)
        {
            return new Logger(type);
        }

        public void Debug(string format, params object[] args)
        {
            if (_log.IsDebugEnabled) _log.Debug(Format(format, args), LastException(args));
        }

        public void Info(string format, params object[] args)
        {
            if (_log.IsInfoEnabled) _log.Info(Format(format, args), LastException(args));
        }

        public void Warn(string format, params object[] args)
        {
            _log.Warn(Format(format, args), LastException(args));
        }

        public void Error(string format, params object[] args)
        {
            _log.Error(Format(format, args), LastException(args));
        }

        public void Warn(Exception e)
        {
            _log.Warn(e.Message, e);
        }

        public void Error(Exception e)
        {
            _log.Error(e.Message, e);
        }

        private static string Format(string format, object[] args)
        {
            return args.Length == 0 ? format : string.Format(format, args);
        }

        private static Exception LastException(object[] args)
        {
            return args.Length == 0 ? null : args[args.Length - 1] as Exception;
        }
    }
}
