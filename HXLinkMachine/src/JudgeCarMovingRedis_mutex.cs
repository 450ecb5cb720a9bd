/*
 * Claims, in the cache, every point on a vehicle's mutex list before the vehicle moves. The list
 * is read from carcode plus "-mutex" in the 一消面 database. Each entry goes through checkOccupt,
 * which takes a point that is free or already held by this vehicle and refuses one held by another
 * code. The loop carries on past a refused point.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace HX_LinkMachine
{
    public class JudgeCarMovingRedis_mutex
    {
        /// <summary>
        /// Appended to the vehicle code to form the key of its mutex point list.
        /// </summary>
        public static readonly string KEY_MUTEX_Suffix = "-mutex";

        /// <summary>
        /// Returns false when another non-empty code owns the point, or when the key changed after
        /// it was read; otherwise it writes carcode under the key in the same step, so a true
        /// result also means the point is now held.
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
        
        /// <summary>
        /// Synchronized runs concurrent calls one at a time, so two vehicles never claim from the
        /// same list state at once.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static bool excute(string carcode, ref bool ismoving, ref string _error)
        {
            try
            {
                // Starts as true, so only a point held by another vehicle keeps it from moving.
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
                   
               
                
                // True only means no exception occurred.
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
