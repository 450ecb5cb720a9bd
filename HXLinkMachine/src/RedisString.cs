/*
 * String values of one Redis database over the process's shared connection; the server's address
 * is read from Config/redis.txt in the service's install folder. Typed values are stored as JSON.
 */
using Newtonsoft.Json;
using StackExchange.Redis;
using System;
using System.IO;

namespace HX_LinkMachine
{
    public class RedisString
    {
        private static readonly Lazy<ConnectionMultiplexer> connection = new Lazy<ConnectionMultiplexer>(() =>
            ConnectionMultiplexer.Connect(File.ReadAllText(Middle.GetWindowsServiceInstallPath("HXAGV") + "/Config/redis.txt").Trim()));

        protected readonly IDatabase db;

        public RedisString() : this(0)
        {
        }

        public RedisString(RedisElement element) : this((int)element)
        {
        }

        public RedisString(int dbNum)
        {
            db = connection.Value.GetDatabase(dbNum);
        }

        public string StringGet(string key)
        {
            return db.StringGet(key);
        }

        public T StringGet<T>(string key)
        {
            string value = db.StringGet(key);
            return value == null ? default(T) : JsonConvert.DeserializeObject<T>(value);
        }

        public bool StringSet(string key, string value)
        {
            return db.StringSet(key, value);
        }

        /// <summary>
        /// Sets the value only while the key still holds expected, or is still absent when expected
        /// is null; false when another client changed it since it was read.
        /// </summary>
        public bool StringSet(string key, string value, string expected)
        {
            ITransaction transaction = db.CreateTransaction();
            transaction.AddCondition(expected == null ? Condition.KeyNotExists(key) : Condition.StringEqual(key, expected));
            transaction.StringSetAsync(key, value);
            return transaction.Execute();
        }
    }
}
