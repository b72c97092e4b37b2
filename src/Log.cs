/*
 * Appends timestamped lines to launcher.log under an in-process lock, deleting the file first once
 * it passes 1,000,000 bytes; any error is swallowed so logging never throws to callers.
 */
using System;
using System.IO;

namespace EvneMex
{
    static class Log
    {
        static readonly object trava = new object();

        public static void Escrever(string msg)
        {
            try
            {
                lock (trava)
                {
                    Directory.CreateDirectory(Config.PastaDados);
                    var fi = new FileInfo(Config.ArquivoLog);
                    // corta o log pra ele nao crescer pra sempre
                    if (fi.Exists && fi.Length > 1000000L) fi.Delete();
                    File.AppendAllText(Config.ArquivoLog,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
