/*
 * Appends a timestamped line with source, method and message to ErrorLog.txt in the working
 * folder, and swallows any exception from doing so.
 */
using System;
using System.IO;

namespace BrireLor
{
    class Errorlog
    {
        public static void WriteError(string source, string method, string message)
        {
            try
            {
                File.AppendAllText("ErrorLog.txt", System.DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss") + " " + source + " " + method + " : " + message + Environment.NewLine);
            }
            catch
            {

            }
        }
    }
}
