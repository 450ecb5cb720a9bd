/*
 * Database helpers for cars and map points. Each one opens a session through
 * HibernateSessionFactory.getSession and closes it in a finally block, so every call stands alone
 * and any returned entity comes from a session that is already closed. Failures are reported
 * through a bool and strError, or by returning whatever list was built. updateCarOnLine writes the
 * online flag through Middle.changeDB and, for a car going offline, records the network-drop error
 * on its status and release rows. setCarcodeListToCatch publishes each map's comma-separated car
 * codes.
 */
using Domain;
using NHibernate;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;

namespace HX_LinkMachine
{
    public class BaseCar
    {

        /// <summary>
        /// 根据线路id获取小车，有或者没有都是true,只有写数据库会错，因为是多线程会造成相互阻塞
        /// </summary>
        /// <param name="lineid"></param>
        /// <param name="carsList"></param>
        /// <param name="strError"></param>
        /// <returns></returns>
        public static bool getCarFromLine(int lineid, ref IList<Cars> carsList, ref string strError)
        {
            ISession _session = null;
            try
            {
                _session = HibernateSessionFactory.getSession();
                if (_session == null)
                {
                    throw new Exception("链接数据库失败");
                }
                // Joins cars to their lines and keeps only in-use cars (isuse 1) on line lineid.
                // No match yields an empty list and still returns true.
                carsList = _session.CreateCriteria(typeof(Cars))
               .CreateAlias("lines", "t0")
               .Add(Restrictions.Eq("t0.id", lineid))
               .Add(Restrictions.Eq("isuse", 1))
               .List<Cars>();
                return true;
            }
            catch (Exception ex)
            {
                strError = ex.Message;
                return false;
            }
            finally
            {
                HibernateSessionFactory.closeSession();
            }
        }
        /// <summary>
        /// 根据车辆号码获取小车，有或者没有都是true,只有写数据库会错，因为是多线程会造成相互阻塞
        /// </summary>
        /// <param name="carip"></param>
        /// <param name="strError"></param>
        /// <returns></returns>
        public static bool getCarFromCode(string carip, ref Cars car, ref string strError)
        {
            ISession _session = null;
            try
            {
                _session = HibernateSessionFactory.getSession();
                if (_session == null)
                {
                    throw new Exception("链接数据库失败");
                }
                // Matches on ip and isuse 1. An unknown or disabled car returns false with a
                // message naming the ip.
                car = _session.CreateCriteria(typeof(Cars))
                     .Add(Restrictions.Eq("ip", carip))
                     .Add(Restrictions.Eq("isuse", 1))
                     .SetMaxResults(1)
                     .UniqueResult<Cars>();
                if (car == null)
                {
                    throw new Exception("车辆【" + carip + "】不存在");
                }
                return true;
            }
            catch (Exception ex)
            {
                strError = ex.Message;
                return false;
            }
            finally
            {
                HibernateSessionFactory.closeSession();
            }

        }
        /// <summary>
        /// 从中间件，修改小车在线的状态 ，有或者没有都是true,只有写数据库会错，因为是多线程会造成相互阻塞
        /// </summary>
        /// <param name="carip"></param>
        /// <param name="isonline"></param>
        /// <param name="strError"></param>
        /// <returns></returns>
        public static bool updateCarOnLine(string carip, int isonline, ref string strError)
        {
            ISession _session = null;
            try
            {
                _session = HibernateSessionFactory.getSession();
                if (_session == null)
                {
                    throw new Exception("链接数据库失败");
                }
                // Unlike getCarFromCode, this lookup ignores isuse, so disabled cars can still be
                // marked online or offline.
                Cars car = _session.CreateCriteria(typeof(Cars))
                     .Add(Restrictions.Eq("ip", carip))
                     .SetMaxResults(1)
                     .UniqueResult<Cars>();
                if (car == null)
                {
                    throw new Exception("车辆【" + carip + "】不存在");
                }
                car.isonline = isonline;
                // A false result from Middle.changeDB returns at once and skips the offline
                // bookkeeping below.
                if (!Middle.changeDB(_session, car, ref strError))//修改小车状态
                {
                    return false;
                }
                if (isonline == 0)
                {   //根据车辆id获取当前的错误代码如果是网络掉落的错误代码则修改为掉线状态
                    // The "网络掉线" error row must exist. Without it the offline path throws and
                    // returns false, after the isonline change was already handed to
                    // Middle.changeDB.
                    CarError errorcode = _session.CreateCriteria(typeof(CarError))
                       .Add(Restrictions.Eq("msg", "网络掉线"))
                       .SetMaxResults(1)
                       .UniqueResult<CarError>();
                    if (errorcode == null)
                    {
                        throw new Exception("网络掉线状态找不到");
                    }
                    // Only an existing status row is updated; no status row is created for a car
                    // that has none.
                    CarNowStatus carnow = _session.CreateCriteria(typeof(CarNowStatus))
                      .CreateCriteria("carid", "t0")
                      .Add(Restrictions.Eq("t0.id", car.id))
                      .SetMaxResults(1)
                      .UniqueResult<CarNowStatus>();
                    if (carnow != null)
                    {
                        carnow.errorcode = errorcode;
                        if (!Middle.changeDB(_session, carnow, ref strError))
                        {
                            return false;
                        }
                    }

                    //根据车辆id获取ReleaseCar中当货物位移的最后一步车辆状态如果是产生网络掉线的错误代码则修改为停止状态
                    ReleaseCar releasecar = _session.CreateCriteria(typeof(ReleaseCar))
                        .Add(Restrictions.Eq("carid", car.id))
                        .AddOrder(new Order("createtime", false))
                        .SetMaxResults(1)
                        .UniqueResult<ReleaseCar>();
                    // Rows written here store createtime as "yyyy-MM-dd HH:mm:ss", whose text
                    // order matches time order, so the descending sort picks the newest. With no
                    // row, a stopped one is created. An existing newest row is refreshed only if
                    // it already carries the network-drop error, so a row with any other error is
                    // left as it is.
                    if (releasecar == null)
                    {
                        releasecar = new ReleaseCar();
                        releasecar.carid = car.id;
                        releasecar.ismoving = 0;
                        releasecar.errorid = errorcode.id;
                        releasecar.createtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        if (!Middle.changeDB(_session, releasecar, ref strError))
                        {
                            return false;
                        }
                    }
                    else
                    {
                        // Rewriting createtime keeps this row the newest for the car.
                        if (releasecar.errorid == errorcode.id)
                        {
                            releasecar.ismoving = 0;
                            releasecar.errorid = errorcode.id;
                            releasecar.createtime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            if (!Middle.changeDB(_session, releasecar, ref strError))
                            {
                                return false;
                            }
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                strError = ex.Message;
                return false;
            }
            finally
            {
                HibernateSessionFactory.closeSession();
            }
        }
        /// <summary>
        /// 获取小车集合
        /// </summary>
        /// <returns></returns>
        public static List<string> getCarcodeList()
        {
            // On any failure the codes collected so far are returned, so callers cannot tell an
            // error from an empty table.
            ISession _session = null;
            List<string> carcodeList = new List<string>();
            try
            {
                _session = HibernateSessionFactory.getSession();
                if (_session == null)
                {
                    throw new Exception("链接数据库失败");
                }
                IList<Cars> carslist = _session.CreateCriteria(typeof(Cars))
                     .List<Cars>();
                if (carslist == null)
                {
                    throw new Exception("车辆不存在");
                }
                foreach (Cars car in carslist)
                {
                    carcodeList.Add(car.carcode);
                }
                return carcodeList;
            }
            catch (Exception)
            {
                return carcodeList;
            }
            finally
            {
                HibernateSessionFactory.closeSession();
            }

        }
        /// <summary>
        /// 获取小心集合
        /// </summary>
        /// <returns></returns>
        public static List<PointXY> getPointList()
        {
            ISession _session = null;
            List<PointXY> pointXYList = new List<PointXY>();
            try
            {
                _session = HibernateSessionFactory.getSession();
                if (_session == null)
                {
                    throw new Exception("链接数据库失败");
                }
                // Points with an empty rfid are left out. Each remaining point becomes a PointXY,
                // with x and y copied into nowx and nowy.
                IList<Points> pointlist = _session.CreateCriteria(typeof(Points))
                       .Add(Restrictions.Not(Restrictions.Eq("rfid", "")))
                    .List<Points>();
                if (pointlist == null)
                {
                    throw new Exception("车辆不存在");
                }
                foreach (Points point in pointlist)
                {
                    PointXY px = new PointXY();
                    px.rfid = point.rfid;
                    px.nowx = point.x;
                    px.nowy = point.y;
                    pointXYList.Add(px);
                }
                return pointXYList;
            }
            catch (Exception)
            {
                // A failure returns the partial list, as in getCarcodeList.
                return pointXYList;
            }
            finally
            {
                HibernateSessionFactory.closeSession();
            }

        }
        /// <summary>
        /// 添加车辆列表到最近的图中，让中间件获取
        /// </summary>
        public static void setCarcodeListToCatch()
        {
            ISession _session = null;
            try
            {
                _session = HibernateSessionFactory.getSession();
                if (_session == null)
                {
                    throw new Exception("链接数据库失败");
                }
                #region 装入车辆缓存
                IList<Domain.Maps> maplist = _session.CreateCriteria(typeof(Domain.Maps))
                     .List<Domain.Maps>();
                if (maplist != null && maplist.Count > 0)
                {
                    foreach (Domain.Maps map in maplist)
                    {
                        // Walks from cars to lines to maps, so a car is listed under every map
                        // that one of its lines belongs to, once even when several of them do.
                        IList<Cars> carslist = _session.CreateCriteria(typeof(Domain.Cars))
                             .CreateAlias("lines", "t0")
                             .CreateAlias("t0.maps", "t1")
                             .Add(Restrictions.Eq("t1.id", map.id))
                             .SetResultTransformer(NHibernate.Transform.Transformers.DistinctRootEntity)
                             .List<Cars>();
                        if (carslist == null)
                        {
                            continue;
                        }
                        string temCars = "";
                        foreach (Cars car in carslist)
                        {
                            temCars += car.carcode + ",";
                        }
                        // Drops the trailing comma, so cars "79" and "80" give "79,80". A map with
                        // no cars still has its key written, with no codes in it.
                        if (temCars.Length > 0)
                        {
                            temCars = temCars.Substring(0, temCars.Length - 1);
                        }
                        //记录缓存返回的数据,这个可以记录到文本中，也可以记录到公共的存储系统里
                        RedisString Db = new RedisString(4);
                        // Each map's list is stored under its mapcode. Any exception stops the
                        // remaining maps and is swallowed by the catch below.
                        Db.StringSet(map.mapcode, temCars);
                    }
                }

                #endregion
            }
            catch (Exception)
            {

            }
            finally
            {
                HibernateSessionFactory.closeSession();
            }

        }
    }
}
