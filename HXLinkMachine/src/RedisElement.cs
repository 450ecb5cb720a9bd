/*
 * Names the Redis databases the services use: 一消面 holds each vehicle's records.
 */
namespace HX_LinkMachine
{
    public enum RedisElement
    {
        一消面 = 1
    }
}
