/*
 * Declares the logging contract: settable log and backup directories and file size limit, Start
 * and blocking Stop for the background writer, and two WriteLog overloads. In RENDABEX_Log the
 * shorter overload passes an empty module name, so its file lands directly in the log directory.
 */
namespace HXLog
{
    public interface ICSG_Log
    {
        /// <summary>
        /// 单日志文件最大尺寸
        /// </summary>
        int MaxFileSize
        {
            get;
            set;
        }

        /// <summary>
        /// 当前正在写入的日志文件存储目录
        /// </summary>
        string LogPath
        {
            get;
            set;
        }

        /// <summary>
        /// 备份日志文件存储目录
        /// </summary>
        string BackupPath
        {
            get;
            set;
        }

        /// <summary>
        /// 启动日志记录服务
        /// </summary>
        /// <param name="dir">日志文件存储目录</param>
        /// <param name="backDir">备份文件目录</param>
        /// <param name="maxSize">单日志文件最大值</param>
        void Start(string dir, string backDir, int maxSize = 2048000);

        /// <summary>
        /// 阻塞式停止日志记录线程
        /// </summary>
        /// <param name="latency">最大停止延时，当latency小于零的时候，按零处理。初始默认延时3000</param>
        void Stop(int latency);

        /// <summary>
        /// 写LOG
        /// </summary>
        /// <param name="moduleName">模块名，指定输出文件存储的目录</param>
        /// <param name="fileName">日志文件名</param>
        /// <param name="info">日志内容</param>
        void WriteLog(string moduleName, string fileName, string info);

        /// <summary>
        /// 写LOG
        /// </summary>
        /// <param name="fileName">日志文件名</param>
        /// <param name="info">日志内容</param>
        void WriteLog(string fileName, string info);
    }
}
