/*
 * A material and its number.
 */
namespace Domain
{
    public class Materials
    {
        public virtual int id { get; set; }
        public virtual string materialNumber { get; set; }
    }
}
