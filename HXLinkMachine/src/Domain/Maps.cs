/*
 * A map, published in the cache under its mapcode.
 */
namespace Domain
{
    public class Maps
    {
        public virtual int id { get; set; }
        public virtual string mapcode { get; set; }
    }
}
