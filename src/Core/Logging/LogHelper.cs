using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace IXVEVO.PdsmqManaged.Core.Logging
{
    /// <summary>Writes "LEVEL name: text" lines through <see cref="Trace"/>.</summary>
    public sealed class LogHelper
    {
        private readonly string _name;

        /// <summary>Creates a log facility whose lines carry <paramref name="name"/>.</summary>
        public LogHelper(string name)
        {
            _name = name;
        }

        /// <summary>Logs a debug line.</summary>
        public void Debug(string text)
        {
            Write("DEBUG", text);
        }

        /// <summary>Logs an exception at debug level.</summary>
        public void Debug(Exception exc)
        {
            Write("DEBUG", exc.ToString());
        }

        /// <summary>Logs a warning.</summary>
        public void Warn(string text)
        {
            Write("WARN", text);
        }

        /// <summary>Logs an exception as a warning.</summary>
        public void Warn(Exception exc)
        {
            Write("WARN", exc.ToString());
        }

        /// <summary>Logs an error.</summary>
        public void Error(string text)
        {
            Write("ERROR", text);
        }

        /// <summary>Logs an exception as an error.</summary>
        public void Error(Exception exc)
        {
            Write("ERROR", exc.ToString());
        }

        /// <summary>
        /// Logs the entry of <paramref name="method"/> with its <paramref name="args"/>; disposing
        /// the result logs the exit.
        /// </summary>
        public IDisposable DebugMethod(string args = null, [CallerMemberName] string method = null)
        {
            Debug($"{method}({args})");
            return new MethodExit(this, method);
        }

        private void Write(string level, string text)
        {
            Trace.WriteLine($"{level} {_name}: {text}");
        }

        private sealed class MethodExit : IDisposable
        {
            private readonly LogHelper _log;
            private readonly string _method;

            public MethodExit(LogHelper log, string method)
            {
                _log = log;
                _method = method;
            }

            public void Dispose()
            {
                _log.Debug($"{_method} exit");
            }
        }
    }
}
