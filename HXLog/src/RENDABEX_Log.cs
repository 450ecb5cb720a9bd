/*
 * Callers queue timestamped messages through WriteLog, and one background thread started by Start
 * empties that shared queue on each pass of about 200 ms. It routes each message by its log type
 * to a LogQueue that owns one text file. Each LogQueue buffers its lines and appends them on
 * flush. Once its counted size reaches the limit, it closes the file and moves it into the backup
 * directory under a time-stamped name. The stopped and running flags coordinate Start, Stop and
 * the thread, and Stop blocks until the thread has closed all its files.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;

namespace HXLog
{ 
    /// <summary>
    /// Start must be called before WriteLog, because the shared message queue is created there; the
    /// two flags let Stop wait for the thread and keep Start from launching a second one while the
    /// first is still finishing.
    /// </summary>
    public class RENDABEX_Log : ICSG_Log
    {
        #region 成员
        /// <summary>
        /// 最大缓存数量
        /// </summary>
        private int maxCacheNum = 100000;

        /// <summary>
        /// 最大停止时间
        /// </summary>
        private int stopLatency = 3000;

        /// <summary>
        /// 单日志文件最大尺寸
        /// </summary>
        public int MaxFileSize
        {
            // Passed to a LogQueue only when that log type is first written, so changing it later
            // affects only types not yet seen by the thread.
            get;
            set;
        }

        /// <summary>
        /// 当前正在写入的日志文件存储目录
        /// </summary>
        public string LogPath
        {
            // Read when a log type's LogQueue is created; the file path is this directory, the
            // directory separator, the log type and .txt.
            get;
            set;
        }

        /// <summary>
        /// 备份日志文件存储目录
        /// </summary>
        public string BackupPath
        {
            // Backed-up files are named from this directory, the directory separator, the log type
            // and a timestamp.
            get;
            set;
        }

        /// <summary>
        /// 停止
        /// </summary>
        private bool stopped = true;

        /// <summary>
        /// 正在运行，该状态尾true时，不能重复启动新的日志记录线程
        /// </summary>
        private bool running = false;

        /// <summary>
        /// 日志缓存
        /// </summary>
        private Queue<LogMessage> logCacheQueue;
        #endregion

        #region 公共方法
        /// <summary>
        /// 启动日志记录服务
        /// </summary>
        /// <param name="dir">日志文件存储目录</param>
        /// <param name="backDir">备份文件目录</param>
        /// <param name="maxSize">单日志文件最大值</param>
        public void Start(string dir, string backDir, int maxSize = 2048000)
        {
            // A running service ignores further Start calls, keeping its current paths and size.
            if (!stopped)
                return;
            // After a Stop, waits for the old thread to finish its final flush before the queue is
            // replaced.
            while (running)
            {
                Thread.Sleep(100);
            }

            LogPath = dir;
            MaxFileSize = maxSize;
            BackupPath = backDir;

            logCacheQueue = new Queue<LogMessage>();

            // Cleared before the thread starts so its loop condition holds on the first pass, and
            // running is set here so a Stop right after this waits for the new thread.
            stopped = false;
            running = true;
            // A background thread, so the process can end without a Stop.
            new Thread(SaveLogThread) { IsBackground = true }.Start();
        }

        /// <summary>
        /// 阻塞式停止日志记录线程
        /// </summary>
        /// <param name="latency">最大停止延时，当latency小于零的时候，按零处理。初始默认延时3000</param>
        public void Stop(int latency)
        {
            // Negative latency is clamped to zero; even with zero the thread still makes three
            // more passes before it exits.
            if (latency >= 0)
                stopLatency = latency;
            else
                stopLatency = 0;

            // Blocks until the thread clears running after closing its files, which takes the
            // latency plus a few 200 ms passes.
            stopped = true;
            while (running)
                Thread.Sleep(50);
        }

        /// <summary>
        /// 写LOG
        /// </summary>
        /// <param name="moduleName">模块名，指定输出文件存储的目录</param>
        /// <param name="fileName">日志文件名</param>
        /// <param name="info">日志内容</param>
        public void WriteLog(string moduleName, string fileName, string info)
        {
            // Counted without the lock; once the limit of 100000 is reached the message is dropped
            // without notice.
            if (logCacheQueue.Count >= maxCacheNum)
                return;
            LogMessage lm = new LogMessage();
            // An empty or whitespace module name puts the file directly in the log directory;
            // otherwise the module becomes a subdirectory, e.g. module Net and file rx give
            // Net\rx, written to LogPath\Net\rx.txt.
            if (moduleName == null || moduleName.Trim() == "")
                lm.LogType = fileName;
            else
                lm.LogType = moduleName + System.IO.Path.DirectorySeparatorChar + fileName;

            // The timestamp is taken on the caller's thread, so it marks when WriteLog was called,
            // not when the line is written; ffff gives ten-thousandths of a second.
            string tm = "[" + DateTime.Now.ToString("MM月dd日 HH:mm:ss ffff]");

            lm.LogMsg = tm + info;
            // Locks the queue object itself, the same lock the background thread takes for each
            // dequeue.
            lock (logCacheQueue)
            {
                logCacheQueue.Enqueue(lm);
            }
        }

        /// <summary>
        /// 写LOG
        /// </summary>
        /// <param name="fileName">日志文件名</param>
        /// <param name="info">日志内容</param>
        public void WriteLog(string fileName, string info)
        {
            WriteLog("", fileName, info);
        }
        #endregion

        #region 方法实现
        /// <summary>
        /// 日志记录任务，在后台线程执行该函数
        /// </summary>
        private void SaveLogThread()
        {
            // Maps each log type to its LogQueue; writers stay open across passes and are closed
            // only after the loop ends.
            Hashtable loggers = new Hashtable();
            Queue<LogMessage> tempQueue = new Queue<LogMessage>();
            // Accumulates the milliseconds of each pass made after stopped is set.
            int totleLatency = -1;
            int executeTimes = 0;

            // After Stop, passes continue until the accumulated time exceeds stopLatency and then
            // for two more; e.g. with 3000 and passes of about 200 ms, the total first exceeds
            // 3000 on the 16th stopped pass (3199), and executeTimes reaches 3 on the 18th, ending
            // the loop.
            while (!stopped || executeTimes <= 2)
            {
                DateTime dt = DateTime.Now;
                try
                {
                    // 瞬时取出所有缓存信息
                    while (logCacheQueue.Count > 0)
                    {
                        // Each item is moved under the lock, so WriteLog callers wait only briefly
                        // and never during file I/O below.
                        lock (logCacheQueue)
                        {
                            tempQueue.Enqueue(logCacheQueue.Dequeue());
                        }
                    }

                    while (tempQueue.Count > 0)
                    {
                        LogMessage lmsg = tempQueue.Dequeue();
                        if (!loggers.ContainsKey(lmsg.LogType))
                        {
                            // Created lazily the first time a log type appears; the module part of
                            // the type becomes a subdirectory under both LogPath and BackupPath.
                            LogQueue logQueue = new LogQueue(LogPath + System.IO.Path.DirectorySeparatorChar + lmsg.LogType + ".txt", BackupPath + System.IO.Path.DirectorySeparatorChar + lmsg.LogType, MaxFileSize);
                            loggers.Add(lmsg.LogType, logQueue);
                        }
                        (loggers[lmsg.LogType] as LogQueue).CacheLog(lmsg.LogMsg);
                    }

                    // FlushLog returns at once for types with nothing pending; any exception skips
                    // the rest of this pass but the loop goes on.
                    foreach (DictionaryEntry de in loggers)
                    {
                        LogQueue l = (LogQueue)de.Value;
                        l.FlushLog();
                    }

                }
                catch (Exception e)
                { }

                // Counted in the elapsed time below, since dt was taken at the top of the pass.
                Thread.Sleep(200);

                // 确保所有的日志都已经写入文件
                if (stopped)
                {
                    totleLatency += Convert.ToInt32((DateTime.Now - dt).TotalMilliseconds);
                    if (totleLatency > stopLatency)
                        executeTimes++;
                }
            }

            // The final flush writes lines already handed to a LogQueue, then each file is
            // released.
            try
            {
                // 关闭所有日志stream
                foreach (DictionaryEntry de in loggers)
                {
                    LogQueue l = (LogQueue)de.Value;
                    l.FlushLog();
                    l.Close();
                }
            }
            catch (Exception e)
            { }

            // Cleared last, so Stop returns and a new Start proceeds only after the files are
            // closed.
            running = false;
        }
        #endregion
    }

    /// <summary>
    /// 单条日志记录
    /// </summary>
    class LogMessage
    {
        /// <summary>
        /// 日志类型（输出文件名）
        /// </summary>
        public string LogType
        {
            // Used both as the Hashtable key and to build the file and backup paths.
            get;
            set;
        }

        /// <summary>
        /// 日志内容
        /// </summary>
        public string LogMsg
        {
            get;
            set;
        }
    }

    /// <summary>
    ///  日志队列
    /// </summary>
    class LogQueue
    {
        private string fileName;
        private string backupFilePrefix;
        private Queue<string> logCache;

        private long fileSize;
        /// <summary>
        /// Starts at the existing file's length so text from earlier runs counts toward the limit.
        /// </summary>
        private long curSize;
        private int maxCacheNum = 100000;

        /// <summary>
        /// Null until FlushLog first has lines to write, and again after Backup or Close.
        /// </summary>
        private System.IO.StreamWriter sw;

        /// <summary>
        /// 设置日志队列参数
        /// </summary>
        /// <param name="fileName">待写日志文件名</param>
        /// <param name="backupFilePrefix">日志文件满之后改名后的前缀，可以设置文件存储路径</param>
        /// <param name="fileSize">单个日志文件最大尺寸默认值100k</param>
        public LogQueue(string fileName, string backupFilePrefix, long fileSize = 102400)
        {
            this.fileName = fileName;
            if (System.IO.File.Exists(fileName))
            {
                System.IO.FileInfo fi = new System.IO.FileInfo(this.fileName);
                curSize = fi.Length;
            }
            else
            {
                curSize = 0;
            }

            this.backupFilePrefix = backupFilePrefix;
            logCache = new Queue<string>();

            this.fileSize = fileSize;

            sw = null;
        }

        /// <summary>
        /// 关闭
        /// </summary>
        public void Close()
        {
            FreeStreamWriter();
            lock (logCache)
            {
                logCache.Clear();
            }
        }

        /// <summary>
        /// 缓存日志
        /// </summary>
        /// <param name="logMsg"></param>
        public void CacheLog(string logMsg)
        {
            // New lines are discarded while more than maxCacheNum are waiting.
            if (logCache.Count > maxCacheNum)
                return;

            lock (logCache)
            {
                logCache.Enqueue(logMsg);
            }
        }

        /// <summary>
        /// 将日志缓存写入文件，按需备份文件
        /// </summary>
        public void FlushLog()
        {
            try
            {
                // With nothing pending the file is not opened or created.
                if (logCache.Count == 0)
                    return;

                if (sw == null)
                {
                    // Everything before the last directory separator is the directory, created if absent so
                    // module subdirectories work.
                    int i = fileName.LastIndexOf(System.IO.Path.DirectorySeparatorChar);
                    if (i > 0)//创建日志文件目录
                    {
                        string dir = fileName.Substring(0, i);
                        if (!System.IO.Directory.Exists(dir))
                            System.IO.Directory.CreateDirectory(dir);
                    }
                    // Append mode keeps the existing content of the file.
                    sw = new System.IO.StreamWriter(fileName, true);
                }

                //写
                if (logCache.Count > 0)
                {
                    while (logCache.Count > 0)
                    {
                        string msg = logCache.Dequeue();
                        sw.WriteLine(msg);
                        // Adds the bytes the line takes in the file, line terminator included;
                        // e.g. a 30-character ASCII message adds 31 where the terminator is \n.
                        curSize += sw.Encoding.GetByteCount(msg + sw.NewLine);
                    }
                    sw.Flush();
                }

                //满
                if (curSize >= fileSize)
                {
                    // The check follows the write, so a file can pass the limit by one pass's
                    // lines before it is moved.
                    Backup();
                }
            }
            catch (Exception e)
            { }
        }

        /// <summary>
        /// 文件过于庞大则备份文件
        /// </summary>
        private void Backup()
        {
            //释放资源
            FreeStreamWriter();

            // The backup directory comes from the prefix as in FlushLog; e.g. prefix D:\bak\Net\rx
            // yields D:\bak\Net.
            int i = backupFilePrefix.LastIndexOf(System.IO.Path.DirectorySeparatorChar);
            if (i > 0)//创建日志文件目录
            {
                string dir = backupFilePrefix.Substring(0, i);
                if (!System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);
            }
            // The timestamp is appended straight to the log type's name, so the result is rx
            // followed by month, day and HHmmss, then .txt.
            string dest = backupFilePrefix + DateTime.Now.ToString("MM月dd日HHmmss") + ".txt";
            // Possible because the writer was released above; the next FlushLog opens a new file
            // at the original path.
            System.IO.File.Move(fileName, dest);
            // Reset because that new file starts empty.
            curSize = 0;
        }

        /// <summary>
        /// 释放对文件的占有
        /// </summary>
        private void FreeStreamWriter()
        {
            try
            {
                if (sw != null)
                {
                    sw.Close();
                    sw = null;
                }
            }
            catch (Exception e)
            {
                // Cleared even when Close throws, so the next flush opens a new writer.
                sw = null;
            }
        }
    }

}
