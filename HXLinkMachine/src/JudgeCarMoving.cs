/*
 * Decides in the database whether a vehicle may move from its current point, and records the
 * decision. excute finds the car and the point, creates the car's CarNowStatus row if it is
 * missing, and then reads the Exclusion rows for the point. If no other car, apart from those
 * marked "网络掉线", stands on an excluded point, the car starts. Otherwise the car stops only when
 * every such car is in the "正常" status. startCar and stopCar set the car's ismoving flag and msg,
 * and both add to the ReleaseCar history through saveReleaseCar. The thread's session is closed at
 * the end of every call.
 */
using Domain;
using HX_LinkMachine;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Linq;

namespace HX_LinkMachine
{
    public class JudgeCarMoving
    {
        /// <summary>
        /// Reads the car's latest ReleaseCar row, ordered by createtime descending. When the
        /// status, point and ismoving all match, it only refreshes createtime on that same row. Any
        /// difference, or no row at all, creates a new row. Example: if the latest row is (status
        /// 5, point 7, moving 1), a call with (5, 7, 0) adds a new row, and a call with (5, 7, 1)
        /// just updates the time.
        /// </summary>
        private static void saveReleaseCar(ISession _sesson, int carid, CarError carStatus, int pointid, int ismoving, string msg)
        {
            ReleaseCar release = _sesson.CreateCriteria(typeof(ReleaseCar)).Add(NHibernate.Criterion.Restrictions.Eq("carid", carid)).AddOrder(new NHibernate.Criterion.Order("createtime", false)).SetMaxResults(1).UniqueResult<ReleaseCar>();
            if (release == null)
            {
                release = new ReleaseCar();
                release.carid = carid;
                release.createtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                release.errorid = carStatus.id;
                release.pointid = pointid;
                release.ismoving = ismoving;
                release.msg = msg;
                //允许计算
            }
            else
            {
                if (release.errorid == carStatus.id)
                {
                    if (release.pointid == pointid)
                    {
                        if (release.ismoving == ismoving)
                        {
                            release.createtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            //不允许计算
                        }
                        else
                        {
                            release = new ReleaseCar();
                            release.carid = carid;
                            release.createtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            release.errorid = carStatus.id;
                            release.pointid = pointid;
                            release.ismoving = ismoving;
                            release.msg = msg;
                            //允许计算
                        }
                    }

                    else
                    {
                        release = new ReleaseCar();
                        release.carid = carid;
                        release.createtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        release.errorid = carStatus.id;
                        release.pointid = pointid;
                        release.ismoving = ismoving;
                        release.msg = msg;
                        //允许计算

                    }

                }

                else
                {
                    release = new ReleaseCar();
                    release.carid = carid;
                    release.createtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    release.errorid = carStatus.id;
                    release.pointid = pointid;
                    release.ismoving = ismoving;
                    release.msg = msg;
                    //允许计算

                }
            }

            string errorlog = "";
            // Saves either the refreshed row or the new one; a failure throws, so excute's catch
            // reports it with ismoving false.
            if (!Middle.changeDB(_sesson, release, ref errorlog))
            {
                throw new Exception(errorlog);
            }



            if (carStatus != null)
            {
                // When the car is stopped for congestion, every FightCar row for this car and
                // point is linked to the saved release.id.
                if (carStatus.msg == "拥堵异常")
                {

                    IList<FightCar> fightCarList = _sesson.CreateCriteria(typeof(FightCar)).Add(NHibernate.Criterion.Restrictions.Eq("onecarid", carid)).
                        Add(NHibernate.Criterion.Restrictions.Eq("pointid", pointid)).List<FightCar>();
                    if (fightCarList != null && fightCarList.Count > 0)
                    {
                        foreach (FightCar item in fightCarList)
                        {
                            item.releaseID = release.id;
                            Middle.updateDB(_sesson, item, ref errorlog);
                        }
                    }
                }
            }
        }


       
        /// <summary>
        /// Returns true with ismoving set to the decision, or false with errormsg when a lookup or
        /// a save fails; an exception also sets ismoving to false.
        /// </summary>
        public static bool excute(string carcode, string rfid, string errorcode, ref bool ismoving, ref string errormsg)
        {
            NHibernate.ISession _sesson = null;
            try
            {
                _sesson = HibernateSessionFactory.getSession();
                if(_sesson == null)
                {
                    throw new Exception("链接数据库失败");
                }
                Domain.Cars car = _sesson.CreateCriteria(typeof(Cars)).Add(NHibernate.Criterion.Restrictions.Eq("carcode", carcode)).SetMaxResults(1).UniqueResult<Cars>();
               
                if (car == null)
                {
                    throw new Exception("车辆【"+ carcode + "】不存在");
                }
              
                 Domain.Points rfidpoints = _sesson.CreateCriteria(typeof(Points)).Add(NHibernate.Criterion.Restrictions.Eq("rfid", "199")).SetMaxResults(1).UniqueResult<Points>();
                // The status whose msg is "正常"; it is used to start cars and to create new
                // CarNowStatus rows.
                CarError CARERRORPASS = _sesson.CreateCriteria(typeof(CarError)).Add(NHibernate.Criterion.Restrictions.Eq("msg", "正常")).SetMaxResults(1).UniqueResult<CarError>();
                Domain.Points nowpoints = _sesson.CreateCriteria(typeof(Points)).Add(NHibernate.Criterion.Restrictions.Eq("rfid", rfid)).SetMaxResults(1).UniqueResult<Points>();
                

                // An unknown rfid lets the car move without writing to the database, and errormsg
                // names the missing rfid.
                if (nowpoints == null)
                {
                    nowpoints = rfidpoints;
                    errormsg = "RFID【" + rfid + "】没有找到";
                    ismoving = true;
                    return true;
                }

                CarNowStatus mCarNowStatus = _sesson.CreateCriteria(typeof(CarNowStatus)).CreateAlias("carid", "t0").Add(NHibernate.Criterion.Restrictions.Eq("t0.id", car.id)).SetMaxResults(1).UniqueResult<CarNowStatus>();
                // On the first decision for a car, this creates its CarNowStatus row with the "正常"
                // status at this point.
                if (mCarNowStatus == null)
                {
                    mCarNowStatus = new CarNowStatus();
                    mCarNowStatus.carid = car;
                    mCarNowStatus.errorcode = CARERRORPASS;
                    mCarNowStatus.rfidid = nowpoints;
                    if (!Middle.changeDB(_sesson, mCarNowStatus, ref errormsg))
                    {
                        return false;
                    }
                }

             
                CarError carStatus = _sesson.CreateCriteria(typeof(CarError)).Add(NHibernate.Criterion.Restrictions.Eq("errorcode", errorcode)).SetMaxResults(1).UniqueResult<CarError>();
                carStatus = CARERRORPASS;
                // Point "199" is handled apart from the rest: the car's status becomes the one
                // whose msg is "脱轨", and the car is stopped.
                if (rfid == "199")
                {
                    carStatus = _sesson.CreateCriteria(typeof(CarError)).Add(NHibernate.Criterion.Restrictions.Eq("msg", "脱轨")).SetMaxResults(1).UniqueResult<CarError>();
                    mCarNowStatus.errorcode = carStatus;
                    if (!Middle.changeDB(_sesson, mCarNowStatus, ref errormsg))
                    {
                        return false;
                    }
                    stopCar(_sesson, car, carStatus, nowpoints, ref ismoving, ref errormsg);
                    return true;
                }
                // Each Exclusion row for the current point names an otherPointID that must be
                // clear of other cars.
                IList<Exclusion> exclusionList = _sesson.CreateCriteria(typeof(Exclusion)).Add(NHibernate.Criterion.Restrictions.Eq("nowPointID", nowpoints.id)).List<Exclusion>();
                List<int> lockpointidlist = new List<int>();
                foreach (Exclusion item in exclusionList)
                {
                    lockpointidlist.Add(item.otherPointID);
                }
                // No excluded points: save the status and start the car.
                if (lockpointidlist.Count == 0)
                {
                    //允许运行
                    //保存车辆当前状态
                    mCarNowStatus.errorcode = carStatus;
                    if (!Middle.changeDB(_sesson, mCarNowStatus, ref errormsg))
                    {
                        return false;
                    }
                    startCar(_sesson,car, carStatus, nowpoints, ref ismoving, ref errormsg);
                    return true;

                }
                else
                {
                    CarError 拥堵异常CarStatus = _sesson.CreateCriteria(typeof(CarError)).Add(NHibernate.Criterion.Restrictions.Eq("msg", "拥堵异常")).SetMaxResults(1).UniqueResult<CarError>();
                    CarError 掉线CarStatus = _sesson.CreateCriteria(typeof(CarError)).Add(NHibernate.Criterion.Restrictions.Eq("msg", "网络掉线")).SetMaxResults(1).UniqueResult<CarError>();
                    
                      // Other cars whose current point is one of the excluded points, leaving out
                      // this car and cars in the "网络掉线" status.
                      IList<CarNowStatus> otherCarNowStatusList = _sesson.CreateCriteria(typeof(CarNowStatus)).
                        CreateAlias("carid", "t0").Add(NHibernate.Criterion.Restrictions.Not(NHibernate.Criterion.Restrictions.Eq("t0.id", car.id))).
                        CreateAlias("errorcode","t1").Add(NHibernate.Criterion.Restrictions.Not(  NHibernate.Criterion.Restrictions.Eq("t1.id", 掉线CarStatus.id))).
                        CreateAlias("rfidid","t2").Add(NHibernate.Criterion.Restrictions.In("t2.id", lockpointidlist)).List<CarNowStatus>();
                    // No car blocks the excluded points, so this car starts.
                    if (otherCarNowStatusList.Count==0)
                    {
                        //保存车辆当前状态
                        mCarNowStatus.errorcode = carStatus;
                        if (!Middle.changeDB(_sesson, mCarNowStatus, ref errormsg))
                        {
                            return false;
                        }
                        startCar(_sesson,car, carStatus, nowpoints, ref ismoving, ref errormsg);
                        return true;


                    }
                    else
                    {
                        
                        if (otherCarNowStatusList.Count > 0)
                        {
                            // isallavoid stays true only when each blocking car is in the "正常"
                            // status. Example: if two cars stand on excluded points and both are
                            // normal, this car stops with the "拥堵异常" status; if either one has any
                            // other status, this car starts.
                            bool isallavoid = true;
                            foreach(CarNowStatus item in otherCarNowStatusList)
                            {
                                if (item.errorcode.id != CARERRORPASS.id)
                                {
                                    isallavoid = false;
                                    break;
                                }
                            }
                            if (isallavoid)
                            {
                                stopCar(_sesson,car, 拥堵异常CarStatus, nowpoints, ref ismoving, ref errormsg);
                                return true;
                            }
                            else
                            {
                                startCar(_sesson,car, carStatus, nowpoints, ref ismoving, ref errormsg);
                            }

                             
                              
                            
                        }
                        return true;
                    }

                }


            }
            catch (Exception ex)
            {
                ismoving = false;
                errormsg= ex.Message;
                return false;
            }
            finally
            {
                HibernateSessionFactory.closeSession();
            }
        }

        

        /// <summary>
        /// Sets ismoving to 0 on the car row and copies msg from the status. Only when that save
        /// succeeds does it report ismoving false, set errormsg to the status msg and write history
        /// with ismoving 0. A failed save throws changeDB's message, so excute reports it with
        /// ismoving false.
        /// </summary>
        private static void stopCar(NHibernate.ISession _sesson,Domain.Cars _car, CarError _carStatus, Points _point,ref bool ismoving,ref string errormsg)
        {
            _car.ismoving = 0;
            _car.msg = _carStatus.msg;
            if (!Middle.changeDB(_sesson, _car, ref errormsg))
            {
                throw new Exception(errormsg);
            }
            ismoving = false;
            errormsg = _carStatus.msg;
            saveReleaseCar(_sesson, _car.id, _carStatus, _point.id, 0, errormsg);
            
        }

        /// <summary>
        /// Moves the car's CarNowStatus to this point and deletes the car's CarSort row if one
        /// exists. It then marks the car as moving and writes history with ismoving 1; the success
        /// and failure reporting is the same as in stopCar, and a failed save of the point or
        /// delete of the CarSort row throws too.
        /// </summary>
        private static void startCar(NHibernate.ISession _sesson, Domain.Cars _car, CarError _carStatus, Points _point, ref bool ismoving, ref string errormsg)
        {
            CarNowStatus mCarNowStatus = _sesson.CreateCriteria(typeof(CarNowStatus)).CreateAlias("carid", "t0").Add(NHibernate.Criterion.Restrictions.Eq("t0.id", _car.id)).SetMaxResults(1).UniqueResult<CarNowStatus>();
  
            mCarNowStatus.rfidid = _point;
            if (!Middle.changeDB(_sesson, mCarNowStatus, ref errormsg))
            {
                throw new Exception(errormsg);
            }

            Domain.CarSort carSort = _sesson.CreateCriteria(typeof(Domain.CarSort)).Add(NHibernate.Criterion.Restrictions.Eq("carID", _car.id)).SetMaxResults(1).UniqueResult<Domain.CarSort>();
            if (carSort != null)
            {
                _sesson.Delete(carSort);
                if (!Middle.deleteDB(_sesson, carSort, ref errormsg))
                {
                    throw new Exception(errormsg);
                }
            }
            _car.ismoving = 1;
            _car.msg = _carStatus.msg;
            if (!Middle.changeDB(_sesson, _car, ref errormsg))
            {
                throw new Exception(errormsg);
            }
            ismoving = true;
            errormsg = _carStatus.msg;
            saveReleaseCar(_sesson, _car.id, _carStatus, _point.id, 1, errormsg);
        }

    }
}
