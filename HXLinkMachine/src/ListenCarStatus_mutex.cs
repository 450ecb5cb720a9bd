/*
 * Background service that frees point reservations that vehicles no longer need. The constructor
 * loads the rfid of each point once. excute then loops without end, and every 10 ms it compares
 * each point's owner in the default store with that owner's CarNowLocation_mutex record in 一消面. It
 * writes an empty owner when the point is neither the car's current point nor in its mutexRFID
 * list. Errors are logged, and the loop resumes after a one-second pause.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HX_LinkMachine
{
    public class ListenCarStatus_mutex : IRunningServers
    {
        private List<int> mFightRFIDList = new List<int>();
        /// <summary>
        /// The logger is created for typeof(ListenCarStatus), so these messages appear under that
        /// class's logger name.
        /// </summary>
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(ListenCarStatus));

        /// <summary>
        /// Convert.ToInt32 throws on an rfid that is not numeric, which makes construction fail.
        /// </summary>
        public ListenCarStatus_mutex()
        {
            mFightRFIDList.Clear();
            List<PointXY> points = BaseCar.getPointList();
            foreach (PointXY item in points)
            {
                mFightRFIDList.Add(Convert.ToInt32(item.rfid));
            }
        }

        public void excute()
        {

            logger.Warn("服务ListenCarStatus_mutex成功启动");

            while (true)
            {
                System.Threading.Thread.Sleep(1000);
                try
                {

                    RedisString redisString_v = new RedisString(RedisElement.一消面);
                    RedisString redisString_fight = new RedisString();
                    RedisKeyMange redisKeyMange_fight = new RedisKeyMange();
                    // The inner catch handles every error inside a pass, so this loop never exits,
                    // and the helpers are created only once.
                    while (true)
                    {

                        try
                        {
                            foreach (int fightrfid in mFightRFIDList)
                            {
                                if (redisKeyMange_fight.KeyExists(fightrfid + ""))
                                {
                                    string carcode = redisString_fight.StringGet(fightrfid + "");
                                    // An empty owner marks a free point.
                                    if (carcode == "")
                                    {
                                        continue;
                                    }
                                    CarNowLocation_mutex v = redisString_v.StringGet<CarNowLocation_mutex>(carcode);
                                    if (v != null)
                                    {
                                        // A null mutexRFID makes Contains throw; the catch below
                                        // logs it, and the next pass starts after one second.
                                        if (v.nowrfid != fightrfid && !v.mutexRFID.Contains(fightrfid))
                                        {
                                            redisString_fight.StringSet(fightrfid + "", "");
                                        }
                                    }
                                }


                            }
                            // Short pause between full passes over every point.
                            System.Threading.Thread.Sleep(10);

                        }
                        catch (Exception ex)
                        {
                            logger.Warn("【复位点位】内部错误" + ex.Message);
                            System.Threading.Thread.Sleep(1000);

                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("【复位点位】" + ex.Message);
                    System.Threading.Thread.Sleep(1000);

                }
            }

        }
    }
}
