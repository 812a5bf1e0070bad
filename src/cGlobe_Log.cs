/*
 * Provides a process-wide log that appends timestamped ERROR lines to a file beside the program,
 * with a lock serialising writes from different threads. GetMethodInfo gives a "Type.Method: "
 * prefix naming its caller, for use in messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace WindDataVisual
{
    /// <summary>
    /// 全局日志：写在程序目录下的 WindDataVisual.log
    /// </summary>
    public static class cGlobe_Log
    {
        private static readonly string _logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WindDataVisual.log");
        private static readonly object _lock = new object();

        public static void Error(string message)
        {
            lock (_lock)
            {
                // Writes one line, for example "[2000-01-01 08:00:00] ERROR message"; the file is
                // created on first write.
                File.AppendAllText(_logFile, string.Format("[{0:yyyy-MM-dd HH:mm:ss}] ERROR {1}{2}", DateTime.Now, message, Environment.NewLine));
            }
        }

        /// <summary>
        /// 调用者的方法名
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetMethodInfo()
        {
            // Frame 0 is this method and frame 1 is its caller; NoInlining keeps this method as
            // its own frame so index 1 is correct.
            var method = new StackFrame(1).GetMethod();
            return string.Format("{0}.{1}: ", method.DeclaringType.Name, method.Name);
        }
    }
}
