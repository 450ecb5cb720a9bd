/*
 * A vehicle that was stopped by congestion at a point, linked to the decision's ReleaseCar row.
 */
namespace Domain
{
    public class FightCar
    {
        public virtual int id { get; set; }
        public virtual int onecarid { get; set; }
        public virtual int pointid { get; set; }
        public virtual int releaseID { get; set; }
    }
}
