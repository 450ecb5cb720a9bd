/*
 * The current status and point of one vehicle.
 */
namespace Domain
{
    public class CarNowStatus
    {
        public virtual int id { get; set; }
        public virtual Cars carid { get; set; }
        public virtual CarError errorcode { get; set; }
        public virtual Points rfidid { get; set; }
    }
}
