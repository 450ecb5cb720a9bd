/*
 * Key queries on one Redis database, over the same connection as RedisString.
 */
namespace HX_LinkMachine
{
    public class RedisKeyMange : RedisString
    {
        public RedisKeyMange() : base()
        {
        }

        public RedisKeyMange(RedisElement element) : base(element)
        {
        }

        public bool KeyExists(string key)
        {
            return db.KeyExists(key);
        }
    }
}
