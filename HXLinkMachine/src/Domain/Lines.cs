/*
 * A production line and the map it belongs to.
 */
namespace Domain
{
    public class Lines
    {
        public virtual int id { get; set; }
        public virtual Maps maps { get; set; }
    }
}
