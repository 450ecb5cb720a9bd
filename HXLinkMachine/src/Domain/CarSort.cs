/*
 * A vehicle's place in the waiting order, removed when it starts.
 */
namespace Domain
{
    public class CarSort
    {
        public virtual int id { get; set; }
        public virtual int carID { get; set; }
    }
}
