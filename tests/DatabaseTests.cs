/*
 * The database jobs against the real PostgreSQL database, on rows each test writes.
 */
using Domain;
using HX_LinkMachine;
using NHibernate.Criterion;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static HXAGV.Tests.TestData;

namespace HXAGV.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// Wraps JudgeCarMoving.excute with its third argument fixed at "0", so tests pass only the
        /// car and the rfid; the outcome comes back through the bool and both refs.
        /// </summary>
        private static bool Judge(Cars car, string rfid, ref bool ismoving, ref string msg)
        {
            return JudgeCarMoving.excute(car.carcode, rfid, "0", ref ismoving, ref msg);
        }

        /// <summary>
        /// Find sorts by id ascending, so Last is the release row with the highest id for this car,
        /// the one the latest call wrote; it throws if there is none.
        /// </summary>
        private static ReleaseCar LastRelease(Cars car)
        {
            return Find<ReleaseCar>(Restrictions.Eq("carid", car.id)).Last();
        }

        [Fact]
        public void JudgeCarMoving_StartsCarOnPointWithoutExclusion()
        {
            Cars car = NewCar();
            Points point = NewPoint();
            // A queue row for the car is written first so the last assert can show that starting
            // the car removes it.
            Save(new CarSort { carID = car.id });
            bool ismoving = false;
            string msg = "";

            // No Exclusion row names this point, so the car is expected to start: the flag is set
            // in the ref, in the Cars row and in a new release row at this point.
            Assert.True(Judge(car, point.rfid, ref ismoving, ref msg), msg);

            Assert.True(ismoving);
            Assert.Equal(1, Get<Cars>(car.id).ismoving);
            Assert.Equal(1, LastRelease(car).ismoving);
            Assert.Equal(point.id, LastRelease(car).pointid);
            // carid holds a Cars reference, so the criterion compares against the entity; Single
            // also proves that exactly one status row exists.
            CarNowStatus status = Find<CarNowStatus>(Restrictions.Eq("carid", car)).Single();
            Assert.Equal(point.id, status.rfidid.id);
            Assert.Equal("正常", status.errorcode.msg);
            Assert.Empty(Find<CarSort>(Restrictions.Eq("carID", car.id)));
        }

        [Fact]
        public void JudgeCarMoving_StopsForNormalCarOnExcludedPointAndStartsPastOfflineOne()
        {
            Cars car = NewCar(), other = NewCar();
            Points point = NewPoint(), excluded = NewPoint();
            // The exclusion ties point to excluded, and the other car's status row sits on
            // excluded with the normal message, so a car arriving at point is expected to be held.
            Save(new Exclusion { nowPointID = point.id, otherPointID = excluded.id });
            CarNowStatus otherStatus = NewStatus(other, "正常", excluded);
            // This row should receive the id of the release row written when the car is stopped,
            // as checked below.
            FightCar fight = Save(new FightCar { onecarid = car.id, pointid = point.id });
            // Starting at true shows that the false seen after the call was written by excute.
            bool ismoving = true;
            string msg = "";

            Assert.True(Judge(car, point.rfid, ref ismoving, ref msg), msg);

            Assert.False(ismoving);
            Assert.Equal("拥堵异常", msg);
            Assert.Equal(0, Get<Cars>(car.id).ismoving);
            ReleaseCar release = LastRelease(car);
            Assert.Equal(Status("拥堵异常").id, release.errorid);
            Assert.Equal(release.id, Get<FightCar>(fight.id).releaseID);

            // The same status entity is saved again with the other message; once the car on
            // excluded is no longer normal, the second call is expected to let the car move.
            otherStatus.errorcode = Status("网络掉线");
            Save(otherStatus);
            Assert.True(Judge(car, point.rfid, ref ismoving, ref msg), msg);
            Assert.True(ismoving);
        }

        [Fact]
        public void JudgeCarMoving_StopsDerailedCarAndLetsUnknownPointPass()
        {
            Cars car = NewCar();
            // This point takes the fixed rfid "199" rather than NewRfid, and excute is expected to
            // stop the car with that message and store it in the car's single status row.
            Save(new Points { rfid = "199" });
            bool ismoving = true;
            string msg = "";

            Assert.True(Judge(car, "199", ref ismoving, ref msg), msg);
            Assert.False(ismoving);
            Assert.Equal("脱轨", msg);
            Assert.Equal("脱轨", Find<CarNowStatus>(Restrictions.Eq("carid", car)).Single().errorcode.msg);

            // An rfid with no Points row still returns true and sets ismoving back to true, with
            // the rfid inside the brackets of msg.
            Assert.True(Judge(car, "no-such-point", ref ismoving, ref msg));
            Assert.True(ismoving);
            Assert.Equal("RFID【no-such-point】没有找到", msg);

            // Only an unknown car code returns false here; ismoving is cleared and msg names the
            // code.
            Assert.False(JudgeCarMoving.excute("no-such-car", "199", "0", ref ismoving, ref msg));
            Assert.False(ismoving);
            Assert.Equal("车辆【no-such-car】不存在", msg);
        }

        [Fact]
        public void ChangeCarStatus_UpdatesStatusAndPointOrRejectsUnknownCode()
        {
            Cars car = NewCar();
            Points from = NewPoint(), to = NewPoint();
            CarNowStatus status = NewStatus(car, "正常", from);
            string error = "";

            // Code "2" is expected to give the same message the exclusion stop uses and to move
            // the status row to the new point; the row is fetched again so the check sees what
            // excute stored.
            Assert.True(ChangeCarStatus.excute(car.carcode, "2", to.rfid, ref error), error);
            status = Get<CarNowStatus>(status.id);
            Assert.Equal(to.id, status.rfidid.id);
            Assert.Equal("拥堵异常", status.errorcode.msg);

            Assert.False(ChangeCarStatus.excute(car.carcode, "no-such-code", to.rfid, ref error));
            Assert.Equal("状态编号【no-such-code】找不到", error);
        }

        /// <summary>
        /// Wraps AgvHaveTask.excute and discards taskType, deleteTaskType and deleteTarget, which
        /// start at zero on each call and are not checked.
        /// </summary>
        private static bool Task(Cars car, string rfid, ref int havingtask, ref int target, ref bool isSend, ref string taskcode, ref string error)
        {
            int taskType = 0, deleteTaskType = 0, deleteTarget = 0;
            return AgvHaveTask.excute(car.carcode, rfid, ref havingtask, ref target, ref isSend, ref taskType, ref taskcode, ref deleteTaskType, ref deleteTarget, ref error);
        }

        [Fact]
        public void AgvHaveTask_ClaimsOldestFreeTaskWalksItsStepsAndArchivesItAtTarget()
        {
            Cars car = NewCar();
            Points start = NewPoint(), step = NewPoint(), target = NewPoint();
            // Both tasks are free (empty carcode) with epoch timestamps one second apart, and the
            // claim is expected to pick oldest.
            Agvtask oldest = Save(new Agvtask { carcode = "", taskCode = NewCode(), createtime = "1970-01-01 00:00:00", targetpointid = target.id });
            Save(new Agvtask { carcode = "", taskCode = NewCode(), createtime = "1970-01-01 00:00:01", targetpointid = target.id });
            Save(new RunningTask { taskid = oldest.id, orderid = 1, rfid = step.rfid });
            Save(new RunningTask { taskid = oldest.id, orderid = 2, rfid = target.rfid });
            int havingtask = 0, targetRFID = 0;
            bool isSend = true;
            string taskcode = "", error = "";

            // At start the car takes the task: havingtask 1, target is the first step's rfid as a
            // number, isSend false, and the task row gets the car code and flag 1.
            Assert.True(Task(car, start.rfid, ref havingtask, ref targetRFID, ref isSend, ref taskcode, ref error), error);
            Assert.Equal((1, int.Parse(step.rfid), false, oldest.taskCode), (havingtask, targetRFID, isSend, taskcode));
            Assert.Equal(car.carcode, Get<Agvtask>(oldest.id).carcode);
            Assert.Equal(1, Get<Agvtask>(oldest.id).flag);

            // At step the target becomes the last step; at target it stays there and the task's
            // RunningTask rows are gone.
            Assert.True(Task(car, step.rfid, ref havingtask, ref targetRFID, ref isSend, ref taskcode, ref error), error);
            Assert.Equal((1, int.Parse(target.rfid)), (havingtask, targetRFID));
            Assert.True(Task(car, target.rfid, ref havingtask, ref targetRFID, ref isSend, ref taskcode, ref error), error);
            Assert.Equal((1, int.Parse(target.rfid)), (havingtask, targetRFID));
            Assert.Empty(Find<RunningTask>(Restrictions.Eq("taskid", oldest.id)));

            // One more call at the target ends the task: havingtask 0, the Agvtask row is deleted
            // and an AgvtaskLog row with this car and an end time keeps its code.
            Assert.True(Task(car, target.rfid, ref havingtask, ref targetRFID, ref isSend, ref taskcode, ref error), error);
            Assert.Equal(0, havingtask);
            Assert.Empty(Find<Agvtask>(Restrictions.IdEq(oldest.id)));
            AgvtaskLog log = Find<AgvtaskLog>(Restrictions.Eq("taskCode", oldest.taskCode)).Single();
            Assert.Equal(car.carcode, log.carcode);
            Assert.NotNull(log.endtime);
        }

        [Fact]
        public void AgvHaveTask_UnknownRfidGivesThreeAndRollsBackTakingUp()
        {
            Cars car = NewCar();
            Agvtask task = Save(new Agvtask { carcode = car.carcode, taskCode = NewCode(), createtime = "2999-01-01 00:00:00" });
            int havingtask = 0, targetRFID = 0;
            bool isSend = true;
            string taskcode = "", error = "";

            // An unknown rfid still returns true, but with havingtask 3 and the not-found error,
            // and the task's flag reads back as 0.
            Assert.True(Task(car, "no-such-point", ref havingtask, ref targetRFID, ref isSend, ref taskcode, ref error));

            Assert.Equal(3, havingtask);
            Assert.Equal("RFID【no-such-point】没有找到", error);
            Assert.Equal(0, Get<Agvtask>(task.id).flag);
        }

        [Fact]
        public void BaseCar_FindsCarsByLineAndCodeAndListsCodesAndPoints()
        {
            Lines line = Save(new Lines { maps = Save(new Maps { mapcode = NewCode() }) });
            // Both cars are on the line, but the second is saved again with isuse 0, so only the
            // first is expected back.
            Cars car = NewCar(line), unused = NewCar(line);
            unused.isuse = 0;
            Save(unused);
            Points point = NewPoint();
            IList<Cars> cars = null;
            Cars found = null;
            string error = "";

            Assert.True(BaseCar.getCarFromLine(line.id, ref cars, ref error), error);
            Assert.Equal(car.id, cars.Single().id);
            // getCarFromCode is given the car's ip, not its carcode; the unused car's ip fails and
            // its message names that ip.
            Assert.True(BaseCar.getCarFromCode(car.ip, ref found, ref error), error);
            Assert.Equal(car.carcode, found.carcode);
            Assert.False(BaseCar.getCarFromCode(unused.ip, ref found, ref error));
            Assert.Equal("车辆【" + unused.ip + "】不存在", error);
            Assert.Contains(car.carcode, BaseCar.getCarcodeList());
            // Other runs leave points too, so the list is filtered by this rfid; nowx and nowy
            // carry the 1.5 and 2.5 that NewPoint stored.
            PointXY xy = BaseCar.getPointList().Single(p => p.rfid == point.rfid);
            Assert.Equal((1.5f, 2.5f), (xy.nowx, xy.nowy));
        }

        [Fact]
        public void BaseCar_UpdateCarOnLineToZeroRecordsNetworkDrop()
        {
            Cars car = NewCar();
            car.isonline = 1;
            Save(car);
            CarNowStatus status = NewStatus(car, "正常", NewPoint());
            string error = "";

            // Taking the car offline by its ip sets isonline 0, switches its status row to the
            // network-drop message and adds a stopped release row with that error.
            Assert.True(BaseCar.updateCarOnLine(car.ip, 0, ref error), error);

            Assert.Equal(0, Get<Cars>(car.id).isonline);
            Assert.Equal("网络掉线", Get<CarNowStatus>(status.id).errorcode.msg);
            ReleaseCar release = LastRelease(car);
            Assert.Equal((0, Status("网络掉线").id), (release.ismoving, release.errorid));
        }
    }
}
