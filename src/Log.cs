/*
 * Appends each message as one line to Logs/ServiceLog.txt under the application base directory,
 * creating the folder when it is missing; no timestamp is added.
 */
using System;
using System.IO;

namespace Cloud_Gateway_Connection_Service
{
    public class Log
    {
        public void WriteToFile(string message)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "ServiceLog.txt"), message + Environment.NewLine);
        }
    }
}
