/*
 * A transport task; flag 0 marks a task not yet taken up.
 */
namespace Domain
{
    /// <summary>
    /// Both members that AgvtaskLog lacks, isroll and startrfid, live only here, and AgvtaskLog's
    /// endtime has no counterpart. Every member is virtual, so a proxy subclass can override each
    /// one.
    /// </summary>
    public class Agvtask
    {
        public virtual int id { get; set; }
        public virtual string carcode { get; set; }
        public virtual string taskCode { get; set; }
        public virtual int flag { get; set; }
        public virtual int callAGV { get; set; }
        /// <summary>
        /// createtime is plain text, so its format is whatever the writer uses, and nothing in this
        /// type checks it.
        /// </summary>
        public virtual string createtime { get; set; }
        public virtual int isroll { get; set; }
        public virtual int targetpointid { get; set; }
        public virtual int startpointid { get; set; }
        public virtual int userid { get; set; }
        public virtual int materialid { get; set; }
        public virtual string startrfid { get; set; }
    }
}
