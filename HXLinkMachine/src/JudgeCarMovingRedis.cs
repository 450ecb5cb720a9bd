/*
 * Reserves the two points ahead of a vehicle in the cache and picks how far the vehicle may go.
 * Each point's key holds the code of the vehicle that owns it. checkOccupt claims a point when it
 * is free or already held by the same code. excute claims frontrfid1 and then frontrfid2, and sets
 * the target to the last point it reached before a refusal.
 */
using System;
using System.Runtime.CompilerServices;

namespace HX_LinkMachine
{
    public class JudgeCarMovingRedis
    {
        /// <summary>
        /// Returns false when a different, non-empty code holds the point, or when the key changed
        /// after it was read; otherwise it writes carcode under the point's key in the same step,
        /// so a true result also takes ownership.
        /// </summary>
        public static bool checkOccupt(string carcode, int fightrfid)
        {
            RedisString redisString = new RedisString();
            RedisKeyMange redisKeyMange = new RedisKeyMange();
            if (redisKeyMange.KeyExists(fightrfid + ""))
            {
                string v = redisString.StringGet(fightrfid + "");
                if(v != carcode && v != "")
                {
                    return false;
                }
                else
                {
                    return redisString.StringSet(fightrfid + "", carcode, v);

                }
            }
            else
            {
                return redisString.StringSet(fightrfid + "", carcode, null);

            }

        }
        
        /// <summary>
        /// Synchronized runs the checks and claims of concurrent callers one at a time. Example: if
        /// frontrfid1 is owned by another car, the target is nowrfid; if frontrfid1 is claimed but
        /// frontrfid2 is taken, the target is frontrfid1.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static bool excute(CarNowLocation carNowLocation, ref int nowtargetrfid, ref string _error)
        {
            try
            {
                if (!checkOccupt(carNowLocation.carcode, carNowLocation.frontrfid1))
                {
                    nowtargetrfid = carNowLocation.nowrfid;
                    return true;
                }
                else if (!checkOccupt(carNowLocation.carcode, carNowLocation.frontrfid2))
                {
                    nowtargetrfid = carNowLocation.frontrfid1;
                    return true;
                }


                // Both points ahead were claimed, so the vehicle may run to the second one.
                nowtargetrfid = carNowLocation.frontrfid2;
                return true;


            }
            catch (Exception ex)
            {
                _error = ex.Message;
                return false;
            }
        }
    }
}
