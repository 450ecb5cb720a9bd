/*
 * Contract for background services, each run through a single excute call.
 */
namespace HX_LinkMachine
{
    public interface IRunningServers
    {
        void excute();
    }
}
