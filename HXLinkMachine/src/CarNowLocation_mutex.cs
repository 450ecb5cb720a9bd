/*
 * Position record for one vehicle, read from the 一消面 cache under the vehicle code; the release
 * loop frees any point owned by this vehicle that is neither nowrfid nor in mutexRFID.
 */
using System.Collections.Generic;

namespace HX_LinkMachine
{
    public class CarNowLocation_mutex
    {
        public virtual string carcode { get; set; }
        public virtual int nowrfid { get; set; }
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
