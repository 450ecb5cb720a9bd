/*
 * Claims, in the cache, every point on a vehicle's mutex list before the vehicle moves. The list
 * is stored under carcode plus "-mutex" in the 一消面 database. excute walks the list, claims each
 * point through checkOccupt and clears ismoving when another vehicle holds any of them. The loop
 * does not stop at a refused point, so later free points are still claimed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace HX_LinkMachine
{
    public class JudgeCarMovingRedis_mutex_v1
    {
        /// <summary>
        /// Appended to the vehicle code to form the key of its mutex point list.
        /// </summary>
        public static readonly string KEY_MUTEX_Suffix = "-mutex";

        /// <summary>
        /// Returns false when another non-empty code owns the point, or when the key changed after
        /// it was read; otherwise it writes carcode under the key in the same step. It uses the
        /// default RedisString, not the 一消面 one.
        /// </summary>
        public static bool checkOccupt(string carcode, int fightrfid)
        {
            RedisString redisString = new RedisString();
            RedisKeyMange redisKeyMange = new RedisKeyMange();
            if (redisKeyMange.KeyExists(fightrfid + ""))
            {
                string v = redisString.StringGet(fightrfid + "");
                if (v != carcode && v != "")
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
        
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static bool excute(string carcode, ref bool ismoving, ref string _error)
        {
            try
            {
                // Starts as true, so a missing mutex key lets the vehicle move.
                ismoving = true;
               
                RedisString redisString = new RedisString(RedisElement.一消面);
                RedisKeyMange  redisKeyMange = new RedisKeyMange(RedisElement.一消面);
                if (redisKeyMange.KeyExists(carcode+KEY_MUTEX_Suffix))
                {
                    List<int> v= redisString.StringGet<List<int>>(carcode + KEY_MUTEX_Suffix);
                    foreach(int item in v)
                    {
                        if (!checkOccupt(carcode, item))
                        {
                            ismoving = false;
                        }
                        else
                        {
                            
                        }
                    }
                
                 }
                   
               
                
                // True only means no exception occurred; the movement decision is in ismoving.
                return true;


            }
            catch (Exception ex)
            {
                // Any cache or deserialization error ends here, with false and the message in
                // _error.
                _error = ex.Message;
                return false;
            }
        }
    }
}
