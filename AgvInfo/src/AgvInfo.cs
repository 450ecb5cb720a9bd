/*
 * Plain data holder for one vehicle with only public fields and no methods, so callers read and
 * write its state directly, with no validation or locking.
 */
using System;
using System.Net.Sockets;

namespace Agv_Info
{
    public class AgvInfo
    {
        public int Agv_ID;
        public int Internal_ID;
        public String IP;
        public int Port;
        public bool bPlcLinked = false;
        public Boolean Enable;
        public int AssemblyLine;
        public String AssemblyName;
        public int Area;
        /// <summary>
        /// Stays null until a caller assigns a socket.
        /// </summary>
        public Socket Soc;
        /// <summary>
        /// Defaults to DateTime.MinValue until set.
        /// </summary>
        public DateTime Read_dt;
        public int Location_Display = 0;
        public int Path_Display = 0;
        public int Cross_Location_Go = 0;
        public int Cross_Path_Id = 0;
        public String Warn_ID = "0";
        public String Warn_info = "";
        public int Warn_Level = 0;
        public double Mileage = 0;
        /// <summary>
        /// Has no initializer, so it starts at 0, while both direction fields start at 1.
        /// </summary>
        public byte Run_Status;
        public byte Run_Direction = 1;
        public byte Go_Direction = 1;
        public byte Run_Speed = 0;
        public float Voltage = 0;
        public float Voltage_precent = 0;
        public byte Bank_Model = 0;
        public int Task_ID = 0;
        public int WorkType = 0;
        public int WorkClass = 0;
    }

}
