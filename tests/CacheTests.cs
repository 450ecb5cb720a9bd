/*
 * The cache jobs against the real redis-server, on keys each test writes, and the start of the
 * HXAGV service. Point owners live in the default database, vehicle records in 一消面.
 */
using DataExchange;
using Domain;
using HX_LinkMachine;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;
using static HXAGV.Tests.TestData;

namespace HXAGV.Tests
{
    public class CacheTests
    {
        /// <summary>
        /// RedisString() opens database 0 and 一消面 is database 1, so point owners and vehicle
        /// records never share keys.
        /// </summary>
        private readonly RedisString owners = new RedisString();
        private readonly RedisString records = new RedisString(RedisElement.一消面);

        private static int NewPointKey()
        {
            // NewRfid must return digits only, or int.Parse throws FormatException.
            return int.Parse(NewRfid());
        }

        /// <summary>
        /// Polls every 50 ms for up to 10 s, then checks once more, so a condition that turns true
        /// right at the deadline still passes.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 10000)
            {
                Thread.Sleep(50);
            }
            return condition();
        }

        [Fact]
        public void JudgeCarMovingRedis_StopsBeforeFirstPointTakenByAnotherCar()
        {
            CarNowLocation car = new CarNowLocation { carcode = NewCode(), nowrfid = NewPointKey(), frontrfid1 = NewPointKey(), frontrfid2 = NewPointKey() };
            int target = 0;
            string error = "";
            owners.StringSet(car.frontrfid1 + "", "other");

            // With frontrfid1 held by another car, the car may not leave its current point, so
            // target is nowrfid.
            Assert.True(JudgeCarMovingRedis.excute(car, ref target, ref error), error);
            Assert.Equal(car.nowrfid, target);

            owners.StringSet(car.frontrfid1 + "", "");
            owners.StringSet(car.frontrfid2 + "", "other");
            // Once frontrfid1 no longer names another car and frontrfid2 does, the car advances
            // one point and is recorded as frontrfid1's owner.
            Assert.True(JudgeCarMovingRedis.excute(car, ref target, ref error), error);
            Assert.Equal(car.frontrfid1, target);
            Assert.Equal(car.carcode, owners.StringGet(car.frontrfid1 + ""));

            owners.StringSet(car.frontrfid2 + "", "");
            Assert.True(JudgeCarMovingRedis.excute(car, ref target, ref error), error);
            Assert.Equal(car.frontrfid2, target);
        }

        [Fact]
        public void JudgeCarMovingRedis_GivesAFreePointToOnlyOneOfTwoCarsClaimingAtOnce()
        {
            int both = 0;
            for (int i = 0; i < 20; i++)
            {
                int point = NewPointKey();
                bool first = false, second = false;
                // The barrier releases both threads together, so the two claims on the same point
                // really race; each round uses a fresh point.
                Barrier start = new Barrier(2);
                // The other thread claims through JudgeCarMovingRedis_mutex while this one uses
                // JudgeCarMovingRedis, so both classes must honour the same claim.
                Thread other = new Thread(() => { start.SignalAndWait(); second = JudgeCarMovingRedis_mutex.checkOccupt("second", point); });
                other.Start();
                start.SignalAndWait();
                first = JudgeCarMovingRedis.checkOccupt("first", point);
                // Join makes the other thread's result visible here before it is counted.
                other.Join();
                both += first && second ? 1 : 0;
            }

            // Any round in which both claims succeeded would raise both above zero.
            Assert.Equal(0, both);
        }

        [Fact]
        public void JudgeCarMovingRedisMutex_ClaimsEveryListedPoint()
        {
            string carcode = NewCode();
            int free = NewPointKey(), taken = NewPointKey();
            // The point list is read from 一消面 under the car code plus KEY_MUTEX_Suffix.
            records.StringSet(carcode + JudgeCarMovingRedis_mutex_v1.KEY_MUTEX_Suffix, JsonConvert.SerializeObject(new List<int> { free, taken }));
            owners.StringSet(taken + "", "other");
            bool ismoving = true;
            string error = "";

            Assert.True(JudgeCarMovingRedis_mutex_v1.excute(carcode, ref ismoving, ref error), error);
            // One listed point held by another car keeps ismoving false, yet the free point is
            // still claimed and the taken one keeps its owner.
            Assert.False(ismoving);
            Assert.Equal(carcode, owners.StringGet(free + ""));
            Assert.Equal("other", owners.StringGet(taken + ""));

            owners.StringSet(taken + "", "");
            Assert.True(JudgeCarMovingRedis_mutex_v1.excute(carcode, ref ismoving, ref error), error);
            Assert.True(ismoving);

            string second = NewCode();
            records.StringSet(second + JudgeCarMovingRedis_mutex.KEY_MUTEX_Suffix, JsonConvert.SerializeObject(new List<int> { free, taken }));
            // Both points still name the first car, so they are reset before a second car claims
            // them through JudgeCarMovingRedis_mutex.
            owners.StringSet(free + "", "");
            owners.StringSet(taken + "", "");
            Assert.True(JudgeCarMovingRedis_mutex.excute(second, ref ismoving, ref error), error);
            Assert.True(ismoving);
            Assert.Equal(second, owners.StringGet(free + ""));
            Assert.Equal(second, owners.StringGet(taken + ""));
        }

        /// <summary>
        /// Two points in the database owned by a new car: the first one no longer in its record,
        /// the second its current point.
        /// </summary>
        private (string carcode, string left, string kept) OwnedPoints()
        {
            string carcode = NewCode();
            string left = NewPoint().rfid, kept = NewPoint().rfid;
            owners.StringSet(left, carcode);
            owners.StringSet(kept, carcode);
            return (carcode, left, kept);
        }

        [Fact]
        public void Program_StartsListenCarStatusByDefaultWhichFreesLeftPoints()
        {
            var (carcode, left, kept) = OwnedPoints();
            records.StringSet(carcode, JsonConvert.SerializeObject(new CarNowLocation { nowrfid = int.Parse(kept), mutexRFID = new List<int>() }));

            // No names means ListenCarStatus; its thread is a background thread that keeps running
            // after the test.
            Program.Start(new string[0]);

            // left is in neither nowrfid nor the empty mutex list, so the listener should release
            // it, while kept stays with the car.
            Assert.True(WaitFor(() => owners.StringGet(left) == ""));
            Assert.Equal(carcode, owners.StringGet(kept));
        }

        [Fact]
        public void Program_StartsListenCarStatusMutexWhichKeepsMutexPoints()
        {
            var (carcode, left, kept) = OwnedPoints();
            string mutex = NewPoint().rfid;
            owners.StringSet(mutex, carcode);
            records.StringSet(carcode, JsonConvert.SerializeObject(new CarNowLocation_mutex { nowrfid = int.Parse(kept), mutexRFID = new List<int> { int.Parse(mutex) } }));

            Program.Start(new[] { "ListenCarStatus_mutex" });

            Assert.True(WaitFor(() => owners.StringGet(left) == ""));
            Assert.Equal(carcode, owners.StringGet(kept));
            Assert.Equal(carcode, owners.StringGet(mutex));
        }

        [Fact]
        public void ListenCarStatusExcuteV1_FreesPointsMissingFromNowPointOrMutexList()
        {
            var (carcode, left, kept) = OwnedPoints();
            string ahead = NewPoint().rfid;
            owners.StringSet(ahead, carcode);
            // excute_v1 reads the current point and the point list from two keys, the car code
            // plus each suffix, instead of one record.
            records.StringSet(carcode + ListenCarStatus.KEY_NOWPOINT_Suffix, JsonConvert.SerializeObject(new CarNowPointBean { nowrfid = int.Parse(kept) }));
            records.StringSet(carcode + ListenCarStatus.KEY_MUTEX_Suffix, JsonConvert.SerializeObject(new List<int> { int.Parse(ahead) }));

            new Thread(new ListenCarStatus().excute_v1) { IsBackground = true }.Start();

            Assert.True(WaitFor(() => owners.StringGet(left) == ""));
            Assert.Equal(carcode, owners.StringGet(kept));
            Assert.Equal(carcode, owners.StringGet(ahead));
        }

        [Fact]
        public void BaseCar_SetCarcodeListToCatchPublishesEachMapsCars()
        {
            Maps map = Save(new Maps { mapcode = NewCode() });
            Lines line = Save(new Lines { maps = map });
            Cars first = NewCar(line), second = NewCar(line);

            // The codes are read from database 4 under the map's code, comma-joined.
            BaseCar.setCarcodeListToCatch();

            string codes = new RedisString(4).StringGet(map.mapcode);
            // Both sides are sorted, so the check does not depend on the order in which the cars
            // were written.
            Assert.Equal(new[] { first.carcode, second.carcode }.OrderBy(c => c), codes.Split(',').OrderBy(c => c));
        }
    }
}
