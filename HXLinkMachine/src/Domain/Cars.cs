/*
 * A vehicle: its code, address, in-use, online and moving flags, last message and its lines.
 */
using System.Collections.Generic;

namespace Domain
{
    public class Cars
    {
        public virtual int id { get; set; }
        public virtual string carcode { get; set; }
        public virtual string ip { get; set; }
        public virtual int isuse { get; set; }
        public virtual int isonline { get; set; }
        public virtual int ismoving { get; set; }
        public virtual string msg { get; set; }
        public virtual IList<Lines> lines { get; set; }
    }
}
