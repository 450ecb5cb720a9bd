/*
 * History of move and stop decisions; createtime is "yyyy-MM-dd HH:mm:ss".
 */
namespace Domain
{
    public class ReleaseCar
    {
        public virtual int id { get; set; }
        public virtual int carid { get; set; }
        public virtual int ismoving { get; set; }
        public virtual int errorid { get; set; }
        public virtual int pointid { get; set; }
        public virtual string msg { get; set; }
        public virtual string createtime { get; set; }
    }
}
