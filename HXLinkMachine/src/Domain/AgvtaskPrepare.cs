/*
 * A prepared transfer task for a vehicle between two rfids.
 */
namespace Domain
{
    public class AgvtaskPrepare
    {
        public virtual int id { get; set; }
        public virtual string carcode { get; set; }
        public virtual Materials material { get; set; }
        public virtual string startrfid { get; set; }
        public virtual string targetrfid { get; set; }
    }
}
