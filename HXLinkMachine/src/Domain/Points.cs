/*
 * A map point: its rfid tag and its coordinates.
 */
namespace Domain
{
    public class Points
    {
        public virtual int id { get; set; }
        public virtual string rfid { get; set; }
        public virtual float x { get; set; }
        public virtual float y { get; set; }
    }
}
