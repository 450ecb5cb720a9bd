/*
 * Lazily creates one shared RENDABEX_Log on first access and returns it as ICSG_Log afterwards.
 */
namespace HXLog
{
    public class LogFactory
    {
        private static ICSG_Log _instance = null;

        public static ICSG_Log Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new RENDABEX_Log();
                }

                return _instance;
            }
        }
    }
}
