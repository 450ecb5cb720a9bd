/*
 * A vehicle status: its code and its message (正常, 网络掉线, 拥堵异常, 脱轨, ...).
 */
namespace Domain
{
    public class CarError
    {
        public virtual int id { get; set; }
        public virtual string errorcode { get; set; }
        public virtual string msg { get; set; }
    }
}
