// Engine stand-in: UnityEngine.Debug, the console log, and Application (quit, the log hook).
using System;

namespace UnityEngine
{
    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Write(LogType.Log, message);
        }

        /// <summary>
        /// The context object is ignored here; Unity uses it to point the Editor console at that
        /// object.
        /// </summary>
        public static void Log(object message, Object context)
        {
            Write(LogType.Log, message);
        }

        public static void LogFormat(string format, params object[] args)
        {
            Write(LogType.Log, string.Format(format, args));
        }

        public static void LogWarning(object message)
        {
            Write(LogType.Warning, message);
        }

        public static void LogWarning(object message, Object context)
        {
            Write(LogType.Warning, message);
        }

        public static void LogError(object message)
        {
            Write(LogType.Error, message);
        }

        public static void LogError(object message, Object context)
        {
            Write(LogType.Error, message);
        }

        public static void LogErrorFormat(string format, params object[] args)
        {
            Write(LogType.Error, string.Format(format, args));
        }

        public static void LogException(Exception exception)
        {
            Write(LogType.Exception, exception);
        }

        static void Write(LogType type, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            Console.WriteLine(type == LogType.Log ? text : type + ": " + text);
            Application.Logged(text, type);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>Set by Quit; the host stops its loop when it is.</summary>
        public static bool quitting { get; private set; }

        public static bool isEditor
        {
            get { return false; }
        }

        public static void Quit()
        {
            Debug.Log("Application.Quit");
            quitting = true;
        }

        internal static void Logged(string text, LogType type)
        {
            // The stack trace argument is always an empty string in this stub, unlike Unity, which
            // passes the logged call's trace.
            logMessageReceived?.Invoke(text, "", type);
        }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message)
        {
        }
    }
}
