/*
 * Drives one 8-bit output port and reads one 8-bit input port on a data-acquisition card through
 * the Automation.BDaq instant controllers. setWriteData and getReadData only touch string fields.
 * excute moves those strings to and from the card, so it must run on its own thread, because it
 * loops forever. testWrite and testRead go to the card directly.
 */
using System;
using Automation.BDaq;

namespace HX_LinkMachine
{
    /// <summary>
    /// 匝道接口 控制匝道指示灯--光电开关
    /// 1730，8入8出，无源的需要电压
    /// </summary>
    public class RW_1730
    {
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(RW_1730));
        /// <summary>
        /// Created during type initialisation, so the card is opened the first time the class is
        /// touched.
        /// </summary>
        public static RW_1730 mRW_1730 = new RW_1730();
        private InstantDoCtrl instantDoCtrl1;
        private InstantDiCtrl instantDiCtrl1;

        /// <summary>
        /// Eight '0' or '1' characters. Index 0 is the leftmost character, which becomes the most
        /// significant bit when excute parses the string.
        /// </summary>
        private string writeData = "00000000";
        private string readData = "00000000";
        private string deviceNumber = "PCIE-1730,BID#0";//PCIE-1730,BID#0    WF-1800DB-Logger,BID#2
        private int mPortNum = 0;
        /// <summary>
        /// Set only after both controllers initialise. An earlier failure returns early, and the
        /// output controller stays null if the input side failed.
        /// </summary>
        private bool isok = false;
        private object mWriteDataObj = new object();
        private object mReadDataObj = new object();
        public RW_1730()
        {
            try
            {
                instantDiCtrl1 = new InstantDiCtrl();
                instantDiCtrl1.SelectedDevice = new DeviceInformation(deviceNumber);
                if (!instantDiCtrl1.Initialized)
                {
                    logger.Error("【输入错误】No device be selected or device open failed!");
                    return;
                }
                logger.Debug("【板卡输入】Static DI(" + instantDiCtrl1.SelectedDevice.Description + ")");

                instantDoCtrl1 = new InstantDoCtrl();
                instantDoCtrl1.SelectedDevice = new DeviceInformation(deviceNumber);
                if (!instantDoCtrl1.Initialized)
                {
                    logger.Error("【输出错误】No device be selected or device open failed!");
                    return;
                }
                logger.Debug("【板卡输出】Static DO(" + instantDoCtrl1.SelectedDevice.Description + ")");

                isok = true;
            }
            catch (Exception ex)
            {
                logger.Error("【板卡异常】" + ex.Message);
                mRW_1730 = null;
            }
        }
        public static RW_1730 getInstance()
        {
            return mRW_1730;
        }
        /// <summary>
        /// Finalizer drives every output line of the port low.
        /// </summary>
        ~RW_1730()
        {
            if (instantDoCtrl1 != null)
            {
                instantDoCtrl1.Write(mPortNum, 0);
            }
        }
        /// <summary>
        /// Replaces the character at position port. Opening port 0 turns "00000000" into
        /// "10000000", which excute writes as 128. A port outside 0 to 7 matches no index, so
        /// nothing changes and the method still returns true.
        /// </summary>
        public bool setWriteData(int port, bool isOpen)
        {
            try
            {
                lock (mWriteDataObj)
                {
                    for (int i = 0; i < writeData.Length; i++)
                    {
                        if (i == port)
                        {
                            string temp = "0";
                            if (isOpen) temp = "1";
                            writeData = writeData.Substring(0, i) + temp + writeData.Substring(i + 1);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("板卡写值失败：" + ex.Message);
                return false;
            }
        }
        public string getReadData()
        {
            return readData;
        }
        /// <summary>
        /// DeviceNumber参数表明设备编号
        /// 比如：･当selectedDevice.Description为BDA,BID#0时，其DO0所对应的DeviceNumber为0,
        /// 比如：･当selectedDevice.Description为USB-4750,BID#0时，其DO0所对应的DeviceNumber为26
        ///                   USB-4750,BID#3时，其DO0所对应的DeviceNumber为29
        /// </summary>
        public void excute()
        {
            try
            {
                ErrorCode errorCode = ErrorCode.Success;
                Byte m_Data = 0;
                int num = 0;
                while (true)
                {
                    // Parses the string as base 2; "00000101" gives 5.
                    int wdata = Convert.ToInt32(writeData, 2);
                    errorCode = instantDoCtrl1.Write(mPortNum, (Byte)wdata);

                    if (errorCode != ErrorCode.Success)
                    {
                        HandleError(errorCode);
                        // On a card error the loop logs, waits two seconds and retries from the
                        // write, so readData is not refreshed during an outage.
                        System.Threading.Thread.Sleep(2000);
                        continue;
                    }
                    errorCode = instantDiCtrl1.Read(mPortNum, out m_Data);
                    if (errorCode != ErrorCode.Success)
                    {
                        HandleError(errorCode);
                        System.Threading.Thread.Sleep(2000);
                        continue;
                    }
                    // num first reaches 5 on the sixth pass and then restarts at 1 after the reset
                    // and increment, so after the first update readData refreshes every fifth
                    // successful pass.
                    if (num == 5)
                    {
                        num = 0;
                        lock (mReadDataObj)
                        {
                            // Padded to eight characters, so the leftmost character is input bit
                            // 7; a raw 5 gives "00000101".
                            readData = Convert.ToString(m_Data, 2).PadLeft(8, '0');
                        }
                    }
                    num++;
                    System.Threading.Thread.Sleep(1);
                }

            }
            catch (Exception ex)
            {
                // An exception ends the loop for good, and outputs stop following writeData.
                logger.Error("【板卡异常】运行异常" + ex.Message);
            }
        }
        /// <summary>
        /// 错误信息
        /// </summary>
        /// <param name="err"></param>
        private void HandleError(ErrorCode err)
        {
            if (err != ErrorCode.Success)
            {
                logger.Error("错误代码：" + err);
            }
        }
        /// <summary>
        /// 单个匝道的高电平启动
        /// </summary>
        /// <param name="port"></param>
        public void testWrite(int port)
        {
            ErrorCode errorCode = ErrorCode.Success;
            // Clears all outputs, then sets only the bit numbered port; port 3 writes 8. This
            // counts from the low bit, unlike setWriteData's leftmost-character numbering.
            errorCode = instantDoCtrl1.Write(mPortNum, 0x00);

            if (errorCode != ErrorCode.Success)
            {
                HandleError(errorCode);
                return;
            }
            errorCode = instantDoCtrl1.Write(mPortNum, (Byte)Math.Pow(2, port));
            if (errorCode != ErrorCode.Success)
            {
                HandleError(errorCode);
            }
            logger.Debug("【测试写入】成功写入");
        }
        /// <summary>
        /// 读3个匝道二进制位
        /// </summary>
        public int testRead()
        {
            byte u8Data = 0;
            ErrorCode errorCode = ErrorCode.Success;
            // Returns the raw input byte, 0 to 255, or -1 when the read fails.
            errorCode = instantDiCtrl1.Read(mPortNum, out u8Data);
            if (errorCode != ErrorCode.Success)
            {
                HandleError(errorCode);
                return -1;
            }
            logger.Debug("【测试读取】成功读取");
            return u8Data;
        }
    }
}
