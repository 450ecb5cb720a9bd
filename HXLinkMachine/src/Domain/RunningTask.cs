/*
 * One step of a task: the rfid to reach, in orderid order.
 */
namespace Domain
{
    public class RunningTask
    {
        public virtual int id { get; set; }
        public virtual int taskid { get; set; }
        public virtual int orderid { get; set; }
        public virtual string rfid { get; set; }
        public virtual int taskType { get; set; }
    }
}
