// A stand-in for the game engine: Debug logging (one line to standard output per message) and LogType.
using System;

namespace UnityEngine
{
    /// <summary>The kind of a log message.</summary>
    public enum LogType
    {
        /// <summary>An error.</summary>
        Error = 0,
        /// <summary>A failed assertion.</summary>
        Assert = 1,
        /// <summary>A warning.</summary>
        Warning = 2,
        /// <summary>A plain message.</summary>
        Log = 3,
        /// <summary>An exception.</summary>
        Exception = 4
    }

    /// <summary>
    /// Writes log messages to standard output, one line each: a plain message as is, a warning prefixed
    /// with "[Warning] ", an error or exception with "[Error] ". Line breaks inside a message are kept on that line as "\n".
    /// </summary>
    public static class Debug
    {
        /// <summary>Whether this is a development build; the stand-in says yes.</summary>
        public static bool isDebugBuild
        {
            get { return true; }
        }

        /// <summary>Logs a message.</summary>
        public static void Log(object message)
        {
            Write(LogType.Log, message);
        }

        /// <summary>Logs a message about an object.</summary>
        public static void Log(object message, Object context)
        {
            Write(LogType.Log, message);
        }

        /// <summary>Logs a warning.</summary>
        public static void LogWarning(object message)
        {
            Write(LogType.Warning, message);
        }

        /// <summary>Logs a warning about an object.</summary>
        public static void LogWarning(object message, Object context)
        {
            Write(LogType.Warning, message);
        }

        /// <summary>Logs an error.</summary>
        public static void LogError(object message)
        {
            Write(LogType.Error, message);
        }

        /// <summary>Logs an error about an object.</summary>
        public static void LogError(object message, Object context)
        {
            Write(LogType.Error, message);
        }

        /// <summary>Logs an exception as an error: its type, message and the frame that threw it.</summary>
        public static void LogException(Exception exception)
        {
            if (exception == null)
            {
                Write(LogType.Exception, null);
                return;
            }
            string text = exception.GetType().FullName + ": " + exception.Message;
            string trace = exception.StackTrace;
            if (!string.IsNullOrEmpty(trace))
            {
                text += " (" + trace.Split('\n')[0].Trim() + ")";
            }
            Write(LogType.Exception, text);
        }

        private static void Write(LogType type, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            text = (text ?? string.Empty).Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");
            string prefix;
            switch (type)
            {
                case LogType.Warning:
                    prefix = "[Warning] ";
                    break;
                case LogType.Error:
                case LogType.Assert:
                case LogType.Exception:
                    prefix = "[Error] ";
                    break;
                default:
                    prefix = string.Empty;
                    break;
            }
            Console.Out.WriteLine(prefix + text);
        }
    }
}
