/*
 * Cached position record of one vehicle, stored under its code in 一消面. nowrfid, frontrfid1 and
 * frontrfid2 are the points the vehicle keeps reserved; JudgeCarMovingRedis claims the two fronts
 * and chooses the stop point.
 */
using System.Collections.Generic;

namespace HX_LinkMachine
{
    public class CarNowLocation
    {
        public virtual string carcode { get; set; }
        public virtual int nowrfid { get; set; }
        public virtual int frontrfid1 { get; set; }
        public virtual int frontrfid2 { get; set; }
        public virtual int targetrfid { get; set; }
        public virtual bool ismoving { get; set; }
        public virtual List<int> mutexRFID { get; set; }
        public virtual string taskcode { get; set; }
        public virtual int level { get; set; }
        public virtual string carstatus { get; set; }
        public virtual float nowx { get; set; }
        public virtual float nowy { get; set; }
    }
}
