using System;
using System.IO;

namespace HelpdeskClient
{
    /// <summary>
    /// Appends timestamped lines to HelpdeskClient.log in the program's own folder (portable).
    /// </summary>
    public static class PortableLogger
    {
        public static void Info(string message)
        {
            try
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HelpdeskClient.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} INFO {message}{Environment.NewLine}");
            }
            catch { }
        }
    }
}
