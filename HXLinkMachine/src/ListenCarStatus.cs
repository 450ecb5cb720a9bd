/*
 * Background service that frees point reservations in the cache once a vehicle has moved on. The
 * constructor loads the rfid of each point. excute polls every point every 10 ms and keeps a point
 * owned only while it is the owner's nowrfid, frontrfid1 or frontrfid2 in its CarNowLocation
 * record. excute_v1 makes the same release from two other per-vehicle entries: the current-point
 * record under carcode plus "-NP" and the mutex list under carcode plus "-mutex", keeping a point
 * that either of them names. Failures are logged, and the work is retried after one second.
 */
using log4net;
using log4net.Config;
using System;
using System.Collections.Generic;

namespace HX_LinkMachine
{
    public class ListenCarStatus : IRunningServers
    {
        /// <summary>
        /// Filled once by the constructor; both loops only read it, so points added later are not
        /// watched by this instance.
        /// </summary>
        private List<int> mFightRFIDList = new List<int>();
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(ListenCarStatus));

        /// <summary>
        /// Appended to the vehicle code to form the key of the current-point record read by
        /// excute_v1.
        /// </summary>
        public static readonly string KEY_NOWPOINT_Suffix = "-NP";
        /// <summary>
        /// Appended to the vehicle code to form the key of the mutex point list read by excute_v1.
        /// </summary>
        public static readonly string KEY_MUTEX_Suffix = "-mutex";

        /// <summary>
        /// Convert.ToInt32 throws on an rfid that is not numeric, which makes construction fail.
        /// </summary>
        public ListenCarStatus()
        {
            mFightRFIDList.Clear();
            List<PointXY> points = BaseCar.getPointList();
            foreach (PointXY item in points)
            {
                mFightRFIDList.Add(Convert.ToInt32(item.rfid));
            }
        }
        //取消点位与车辆关系
        public void excute()
        {

            logger.Warn("服务ListenCarStatus成功启动");

            while (true)
            {
                // Pause before each start, including a restart after an error escapes the inner
                // loop.
                System.Threading.Thread.Sleep(1000);
                try
                {

                    // Vehicle records are read from the 一消面 database, while point owners use the
                    // default RedisString and RedisKeyMange.
                    RedisString redisString_v = new RedisString(RedisElement.一消面);
                    RedisString redisString_fight = new RedisString();
                    RedisKeyMange redisKeyMange_fight = new RedisKeyMange();
                    while (true)
                    {

                        try
                        {
                            foreach(int fightrfid in mFightRFIDList)
                            {
                                if (redisKeyMange_fight.KeyExists(fightrfid + ""))
                                {
                                    // The owner's vehicle code; an empty string means the point is
                                    // free, so it is skipped.
                                    string carcode = redisString_fight.StringGet(fightrfid + "");
                                    if (carcode == "")
                                    {
                                        continue;
                                    }
                                    // When v is null, the point is left with its current owner.
                                    CarNowLocation v = redisString_v.StringGet<CarNowLocation>(carcode);
                                    if (v != null)
                                    {
                                        // Example: car A at point 12 with fronts 13 and 14 keeps
                                        // points 12, 13 and 14; if point 11 still names A, its
                                        // owner is reset to empty.
                                        if (v.nowrfid != fightrfid && v.frontrfid1 != fightrfid && v.frontrfid2 != fightrfid )
                                        {
                                            redisString_fight.StringSet(fightrfid + "", "");
                                        }
                                        
                                    }
                                }
                                

                            }
                            // Each pass covers every point and is followed by a 10 ms pause.
                            System.Threading.Thread.Sleep(10);

                        }
                        catch (Exception ex)
                        {
                            // Errors inside a pass are logged and followed by a one-second pause,
                            // and then the next pass runs.
                            logger.Warn("【复位点位】内部错误"+ex.Message);
                            System.Threading.Thread.Sleep(1000);

                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warn("【复位点位】"+ex.Message);
                    System.Threading.Thread.Sleep(1000);

                }
            }

        }




        //取消点位与车辆关系
        public void excute_v1()
        {

            // excute_v1 keeps each owned point while the owner's "-NP" record shows it or the
            // owner's "-mutex" list holds it, and frees it otherwise.
            logger.Warn("服务ListenCarStatus成功启动");

            while (true)
            {
                System.Threading.Thread.Sleep(1000);
                try
                {
                    while (true)
                    {

                        try
                        {
                            foreach (int fightrfid in mFightRFIDList)
                            {
                                // New cache helpers are created for each point on each pass.
                                RedisString redisString_fight = new RedisString();
                                RedisKeyMange redisKeyMange_fight = new RedisKeyMange();

                                if (redisKeyMange_fight.KeyExists(fightrfid + ""))
                                {
                                    string carcode = redisString_fight.StringGet(fightrfid + "");
                                    if (carcode == "")
                                    {
                                        continue;
                                    }
                                    RedisString redisString_v = new RedisString(RedisElement.一消面);
                                    DataExchange.CarNowPointBean v = redisString_v.StringGet<DataExchange.CarNowPointBean>(carcode + KEY_NOWPOINT_Suffix);
                                    List<int> mutexpoints = redisString_v.StringGet<List<int>>(carcode + KEY_MUTEX_Suffix);
                                    if (v != null)
                                    {
                                        // The current point differs and there is no mutex list,
                                        // so the owner is reset to empty.
                                        if (v.nowrfid != fightrfid && mutexpoints == null)
                                        {
                                            redisString_fight.StringSet(fightrfid + "", "");
                                        }
                                    }
                                    // A null list skips this check; a point missing from the
                                    // list is freed unless it is the current point.
                                    if (mutexpoints != null)
                                    {
                                        bool isexist = false;
                                        // Linear search of the mutex list for this point.
                                        foreach(int item in mutexpoints)
                                        {
                                            if(item == fightrfid)
                                            {
                                                isexist = true;
                                                break;
                                            }
                                        }
                                        if (!isexist && (v == null || v.nowrfid != fightrfid))
                                        {
                                            redisString_fight.StringSet(fightrfid + "", "");
                                        }
                                    }
                                }


                            }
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
