/*
 * Appends one line per call, prefixed with the local date, time and milliseconds, to a per-day log
 * file under a fixed directory that is created when missing. A failed open or write is retried,
 * and after that the message is dropped without telling the caller.
 */
using System;
using System.IO;

namespace Crossing
{
   public class LogFile
    {
          
        public static void SaveLog(string fileMsg)
        {
            // Three retries allow up to four attempts in all.
            SaveLog(fileMsg, 3);
        }

        private static void SaveLog(string fileMsg, int retries)
        {
            try
            {
                using (System.IO.FileStream fs = new System.IO.FileStream(GetFilePath(), System.IO.FileMode.Append, System.IO.FileAccess.Write))
                {
                    using (System.IO.StreamWriter sw = new System.IO.StreamWriter(fs))
                    {
                        sw.WriteLine(GetCurrentTimeString() + fileMsg);

                        sw.Close();
                        fs.Close();
                    }
                }
            }
            catch (Exception)
            {
                // Once retries reach zero the exception is swallowed and the message is lost.
                if (retries > 0)
                {
                    SaveLog(fileMsg, retries - 1);
                }
            }
        }

        private static string GetCurrentTimeString()
        {
           System.DateTime now = System.DateTime.Now;
           return now.ToString() + "." + now.Millisecond.ToString("000") + "     ";
        }


        private static string GetFilePath()
        {
            string directoryPath = @"c:\AGV_LOG";

            if (!(Directory.Exists(directoryPath)))
            {
                Directory.CreateDirectory(directoryPath);
            }

            // The date in the name gives each calendar day its own file, opened in append mode.
            return Path.Combine(directoryPath, System.DateTime.Now.ToString("yyyy-MM-dd") +"_.log");

        }



    }






}
