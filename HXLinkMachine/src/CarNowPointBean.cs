/*
 * A vehicle's current point, stored as JSON under its code plus "-NP" in 一消面.
 */
namespace DataExchange
{
    public class CarNowPointBean
    {
        public virtual int nowrfid { get; set; }
    }
}
