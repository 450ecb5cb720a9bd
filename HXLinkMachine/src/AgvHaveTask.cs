/*
 * Decides, inside one NHibernate transaction, which task a car reporting an RFID is working on and
 * which RFID it should head for next. excute continues the car's own Agvtask or claims the oldest
 * unclaimed one. carReceiTask then consumes reached steps from the task's RunningTask rows in
 * orderid order. When no steps remain and the car is at the task's target point, it archives the
 * task to AgvtaskLog. Results return through ref parameters: havingtask 0 means no task, 1 a task,
 * and 3 an unknown RFID. createTransferTask and clearBackTask create and remove tasks for fixed
 * RFIDs.
 */
using Domain;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;

namespace HX_LinkMachine
{/// <summary>
/// 进入车辆 检查是否卡在缓冲路口
/// </summary>
    public class AgvHaveTask
    {
        private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(typeof(AgvHaveTask));
        /// <summary>
        /// Returns false only when an exception occurs, such as no session, an unknown car, or a
        /// query or commit failure, with the message in strError; every other outcome returns true,
        /// including havingtask 3. havingtask starts at 0 and isSend at true. isSend turns false
        /// when a task is first taken up in this call or a step is consumed. The other ref outputs
        /// keep the caller's values unless a branch assigns them.
        /// </summary>
        public static bool excute(string carcode, string rfid, ref int havingtask, ref int targetRFID, ref bool isSend, ref int taskType, ref string taskcode, ref int deleteTaskType, ref int deleteTargetRFID, ref string strError)
  {
            ISession _session = null;
            ITransaction trans = null;
            try
            {
                _session = HibernateSessionFactory.getSession();
                if (_session == null)
                {
                    throw new Exception("链接数据库失败");
                }
                havingtask = 0;
                isSend = true;
                #region 判断车辆是否存在
                // Because of SetMaxResults(1), a duplicated carcode yields one row in whatever
                // order the database returns, instead of UniqueResult throwing.
                Cars car = _session.CreateCriteria(typeof(Cars))
                     .Add(Restrictions.Eq("carcode", carcode))
                     .SetMaxResults(1)
                     .UniqueResult<Cars>();
                if (car == null)
                {
                    throw new Exception("车辆【" + carcode + "】不存在");
                }
                #endregion

                // Opened after the car check, so an unknown car never starts a transaction.
                trans = _session.BeginTransaction();

                #region 判断是否有任务
                Agvtask agvtask = _session.CreateCriteria(typeof(Agvtask))
                 .Add(Restrictions.Eq("carcode", carcode))
                 .SetMaxResults(1)
                 .UniqueResult<Agvtask>();
                if (agvtask != null)
                {
                    taskcode = agvtask.taskCode;
                    havingtask = 1;
                    // flag 0 marks a task not yet taken up. Switching it to 1 and reporting isSend
                    // false therefore happens once per task.
                    if (agvtask.flag == 0)
                    {
                        isSend = false;
                        agvtask.flag = 1;
                        _session.Update(agvtask);
                    }
                    Points temPoints = _session.CreateCriteria(typeof(Points))
                   .Add(Restrictions.Eq("rfid", rfid))
                   .SetMaxResults(1)
                   .UniqueResult<Points>();
                    // Rolling back also undoes the flag update above, so the next report with a
                    // valid RFID sees flag 0 again. The finally block still closes the session on
                    // this early return.
                    if (temPoints == null)
                    {
                        strError = "RFID【" + rfid + "】没有找到";
                        havingtask = 3;
                        trans.Rollback();
                        return true;
                    }

                    carReceiTask(_session, agvtask, temPoints, ref havingtask, ref targetRFID, ref isSend, ref taskType, ref deleteTaskType, ref deleteTargetRFID);

                }
                else
                {
                    // Takes the oldest task, by createtime, among those with callAGV 0 and flag 0,
                    // whichever car it is reserved for.
                    agvtask = _session.CreateCriteria(typeof(Agvtask))
                  .Add(Restrictions.Eq("callAGV", 0))
                  .Add(Restrictions.Eq("flag", 0))
                  .AddOrder(new Order("createtime", true))
                  .SetMaxResults(1)
                  .UniqueResult<Agvtask>();
                    if (agvtask == null)//无叫料需求且，无配货需求，且无终点需求
                    {
                        havingtask = 0;
                    }
                    else
                    {

                        // The first query found no task for this car, so a non-blank carcode means
                        // the oldest open task is reserved. This car then gets nothing, even if
                        // younger unreserved tasks exist. A null carcode makes Trim throw, and the
                        // catch turns that into a false return.
                        if (agvtask.carcode.Trim() != "")
                        {
                            havingtask = 0;//如果是搬运给车子，则不给空闲的车子
                        }
                        else
                        {
                            Points temPoints = _session.CreateCriteria(typeof(Points))
                           .Add(Restrictions.Eq("rfid", rfid))
                           .SetMaxResults(1)
                           .UniqueResult<Points>();
                            if (temPoints == null)
                            {
                                strError = "RFID【" + rfid + "】没有找到";
                                havingtask = 3;
                                trans.Rollback();
                                return true;
                            }
                            isSend = false;
                            havingtask = 1;
                            //asign to car
                            if (agvtask.carcode.Trim() == "")
                            {
                                agvtask.carcode = carcode;
                            }
                            // Claims the task within the same transaction, so a failure in
                            // carReceiTask or the commit rolls the claim back.
                            agvtask.flag = 1;
                            _session.SaveOrUpdate(agvtask);
                            taskcode = agvtask.taskCode;
                            carReceiTask(_session, agvtask, temPoints, ref havingtask, ref targetRFID, ref isSend, ref taskType, ref deleteTaskType, ref deleteTargetRFID);
                        }
                    }

                }
                #endregion
                // trans is nulled after the commit so the catch block cannot try to roll back a
                // committed transaction.
                trans.Commit();
                trans = null;
                return true;
            }
            catch (Exception ex)
            {
                if (trans != null)
                {
                    trans.Rollback();
                }
                strError = ex.Message;
                return false;
            }
            finally
            {
                HibernateSessionFactory.closeSession();
            }
        }

        /// <summary>
        /// Trace with steps ordered [12, 15]. Reporting 12 deletes step 12 and sets isroll 0; the
        /// re-read then yields 15, which becomes targetRFID. Reporting 15 with only [15] left
        /// returns targetRFID 15, deletes the step and stops. A later report at the task's target
        /// point then finds no steps and archives the task. deleteTaskType and deleteTargetRFID
        /// describe the step just removed.
        /// </summary>
        private static void carReceiTask(ISession _sesson, Agvtask _agvtask, Points _point, ref int havingtask, ref int targetRFID, ref bool isSend, ref int taskType, ref int deleteTaskType, ref int deleteTargetRFID)
        {
            //防止小车没有扫描到原来的二维码，直接取该任务中的下一个二维码发送
            //如果这个任务的第一个点，正是该二维吗的这里代表该任务已经跑完，否则就晕死了
            RunningTask firstTask = _sesson.CreateCriteria(typeof(RunningTask))
            .Add(Restrictions.Eq("taskid", _agvtask.id))
            .AddOrder(new Order("orderid", true))
            .SetMaxResults(1)
            .UniqueResult<RunningTask>();
            if (firstTask != null)
            {
                if (_point != null)
                {
                    if (firstTask.rfid == _point.rfid)
                    {
                        // Counts every remaining step of the task, not only the first.
                        var num = _sesson.CreateCriteria(typeof(RunningTask))
                  .Add(Restrictions.Eq("taskid", _agvtask.id))
                  .SetProjection(Projections.RowCount())
                  .UniqueResult();
                        // Only one step is left, so it is reported as the target and removed. The
                        // early return keeps the task record until a later report.
                        if (Convert.ToInt32(num) == 1)
                        {//因为考虑到有相交合并路线的问题，如果有相交的情况下，起点复用了，会造成接收点错误
                            isSend = false;
                            targetRFID = Convert.ToInt32(firstTask.rfid);
                            havingtask = 1;
                            taskType = firstTask.taskType;
                            deleteTaskType = taskType;
                            deleteTargetRFID = targetRFID;
                            _sesson.Delete(firstTask);
                            return;

                        }
                        else
                        {
                            // More steps remain, so the reached one is dropped and control falls
                            // through to report the next step.
                            isSend = false;
                            deleteTaskType = firstTask.taskType;
                            deleteTargetRFID = Convert.ToInt32(firstTask.rfid);
                            _sesson.Delete(firstTask);
                            //冗余重复个请求路径，针对  服务器在刚拿的agvtask的时候下边没有路线 ，更新数据库中的小车正在执行的Task来判断
                            _agvtask.isroll = 0;
                            _sesson.Update(_agvtask);
                        }
                    }
                }
            }
            // Re-reads the lowest-orderid step. If the first step was not the reported point, that
            // step comes back unchanged as the target.
            firstTask = _sesson.CreateCriteria(typeof(RunningTask))
            .Add(Restrictions.Eq("taskid", _agvtask.id))
            .AddOrder(new Order("orderid", true))
            .SetMaxResults(1)
            .UniqueResult<RunningTask>();
            if (firstTask == null)
            {
                // With no steps left, the task is archived only when the reported point is its
                // target point; otherwise nothing changes and havingtask stays 1. _point must not
                // be null here, and both callers check it.
                if (_point.id == _agvtask.targetpointid)
                {
                    AgvtaskLog agvtasklog = new AgvtaskLog();
                    agvtasklog.userid = _agvtask.userid;
                    agvtasklog.taskCode = _agvtask.taskCode;
                    agvtasklog.createtime = _agvtask.createtime;
                    agvtasklog.materialid = _agvtask.materialid;
                    agvtasklog.flag = _agvtask.flag;
                    agvtasklog.carcode = _agvtask.carcode;
                    agvtasklog.targetpointid = _agvtask.targetpointid;
                    agvtasklog.callAGV = _agvtask.callAGV;
                    agvtasklog.startpointid = _agvtask.startpointid;
                    // The end time is local time formatted as "yyyy-MM-dd HH:mm:ss".
                    agvtasklog.endtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    _sesson.Save(agvtasklog);//记录一个任务的结束
                    _sesson.Delete(_agvtask);
                    havingtask = 0;
                }
            }
            else
            {
                targetRFID = Convert.ToInt32(firstTask.rfid);
                havingtask = 1;
                taskType = firstTask.taskType;
            }

        }
        /// <summary>
        /// Chooses a fixed target RFID and car code from the start RFID; for starts "34" and "48"
        /// the material number decides the target. Start "34" with material "M2" gives target "24"
        /// and car "79". Any other start returns without writing. If the material id has no row,
        /// material is null and those two starts throw NullReferenceException.
        /// </summary>
        private static void createTransferTask(ISession _sesson, int materialid, string mRFID, log4net.ILog logger)
        {
            Materials material = _sesson.CreateCriteria(typeof(Materials))
                 .Add(Restrictions.Eq("id", materialid))
                 .UniqueResult<Materials>();
            string targetrfid = "";
            string pointrfid = mRFID ?? "";
            string carcode = "";
            if (mRFID == "34")
            {
                if (material.materialNumber == "M1")
                {
                    targetrfid = "22";
                }
                if (material.materialNumber == "M2")
                {
                    targetrfid = "24";
                }
                if (material.materialNumber == "M3")
                {
                    targetrfid = "26";
                }
                if (material.materialNumber == "M4")
                {
                    targetrfid = "20";
                }
                carcode = "79";
            }
            else if (mRFID == "36")
            {
                targetrfid = "48";
                carcode = "80";
            }
            else if (mRFID == "46")
            {
                targetrfid = "34";
                carcode = "80";
            }
            else if (mRFID == "48")
            {
                if (material.materialNumber == "M1")
                {
                    targetrfid = "54";
                }
                if (material.materialNumber == "M2")
                {
                    targetrfid = "56";
                }
                if (material.materialNumber == "M3")
                {
                    targetrfid = "58";
                }
                if (material.materialNumber == "M4")
                {
                    targetrfid = "52";
                }
                carcode = "81";
            }
            else
            {
                return;
            }
            Points startpoint = _sesson.CreateCriteria(typeof(Points))
             .Add(Restrictions.Eq("rfid", pointrfid))
             .UniqueResult<Points>();
            Points endpoint = _sesson.CreateCriteria(typeof(Points))
             .Add(Restrictions.Eq("rfid", targetrfid))
             .UniqueResult<Points>();
            // Both points must resolve. UniqueResult without SetMaxResults throws if two points
            // share an RFID.
            if (startpoint != null && endpoint != null)
            {
                // An existing prepared task with the same car, start and target blocks a
                // duplicate, so repeated reports at one point create a single entry.
                AgvtaskPrepare temtask = _sesson.CreateCriteria(typeof(AgvtaskPrepare))
            .Add(Restrictions.Eq("carcode", carcode))
            .Add(Restrictions.Eq("startrfid", pointrfid))//起始和目标不能完全一样
            .Add(Restrictions.Eq("targetrfid", targetrfid))
            .UniqueResult<AgvtaskPrepare>();
                if (temtask == null)
                {
                    temtask = new AgvtaskPrepare();
                    temtask.carcode = carcode;
                    temtask.material = material;
                    temtask.startrfid = pointrfid ?? "";
                    temtask.targetrfid = targetrfid ?? "";
                    _sesson.Save(temtask);
                    // Runs only after a new prepared task is saved. It always targets car "80"
                    // starting at "28", whatever car the new task names.
                    clearBackTask(_sesson, "80", "28");
                    logger.Warn("中转任务,小车：" + carcode + "，起点：" + pointrfid + "终点：" + targetrfid);
                }

            }
            else
            {
                logger.Warn("中转任务生成失败，起点：" + pointrfid + "终点：" + targetrfid + "找不到");
            }
        }
        /// <summary>
        /// 如果是废料小车，在起点就会需要清除回家的空闲任务
        /// </summary>
        /// <param name="_sesson"></param>
        /// <param name="carcode"></param>
        /// <param name="startrfid"></param>
        private static void clearBackTask(ISession _sesson, string carcode, string startrfid)
        {
            // Deletes every RunningTask row of the matching task before the task itself. No match
            // deletes nothing, and more than one match makes UniqueResult throw.
            Agvtask agvtask = _sesson.CreateCriteria(typeof(Agvtask))
                   .Add(Restrictions.Eq("carcode", carcode))
                   .Add(Restrictions.Eq("startrfid", startrfid))
                   .UniqueResult<Agvtask>();
            if (agvtask != null)
            {
                IList<RunningTask> taskList = _sesson.CreateCriteria(typeof(RunningTask))
             .Add(Restrictions.Eq("taskid", agvtask.id))
             .List<RunningTask>();
                if (taskList != null && taskList.Count > 0)
                {
                    foreach (var task in taskList)
                    {
                        if (task != null)
                        {
                            _sesson.Delete(task);
                        }
                    }
                }
                _sesson.Delete(agvtask);
            }
        }
    }
}
