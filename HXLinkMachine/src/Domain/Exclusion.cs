/*
 * A point that must be clear of other vehicles while a vehicle stands on nowPointID.
 */
namespace Domain
{
    public class Exclusion
    {
        public virtual int id { get; set; }
        public virtual int nowPointID { get; set; }
        public virtual int otherPointID { get; set; }
    }
}
