/*
 * Records a new status and point for a vehicle in the database. excute finds the car by carcode,
 * the status by errorcode and the point by rfid, then updates that car's CarNowStatus row. The
 * thread's session is closed in every case.
 */
using Domain;
using System;

namespace HX_LinkMachine
{
    public class ChangeCarStatus
    {
        /// <summary>
        /// Returns false with strError set when a lookup or the update fails. It returns true
        /// without writing anything when the car has no CarNowStatus row.
        /// </summary>
        public static bool excute(string carcode, string errorcode, string rfid, ref string strError)
        {
            NHibernate.ISession _sesson = null;
            try
            {
                _sesson = HibernateSessionFactory.getSession();
                if (_sesson == null)
                {
                    throw new Exception("链接数据库失败");
                }
                // SetMaxResults(1) limits the query to one row, so UniqueResult takes the first
                // match even when several rows share the same carcode.
                Domain.Cars car = _sesson.CreateCriteria(typeof(Cars)).Add(NHibernate.Criterion.Restrictions.Eq("carcode", carcode)).SetMaxResults(1).UniqueResult<Cars>();
             


                if (car == null)
                {
                    throw new Exception("车辆【" + carcode + "】不存在");
                }
               

                CarError CARERROR = _sesson.CreateCriteria(typeof(CarError)).Add(NHibernate.Criterion.Restrictions.Eq("errorcode", errorcode)).SetMaxResults(1).UniqueResult<CarError>();
                if (CARERROR == null)
                {
                    throw new Exception("状态编号【" + errorcode + "】找不到");
                }
                
                Points rfidpoints = _sesson.CreateCriteria(typeof(Points)).Add(NHibernate.Criterion.Restrictions.Eq("rfid", rfid)).SetMaxResults(1).UniqueResult<Points>();


                if (rfidpoints == null)
                {
                    throw new Exception("RFID【" + rfid + "】找不到");
                }
                // The alias on the carid association matches the status row by car id.
                CarNowStatus mCarNowStatus = _sesson.CreateCriteria(typeof(CarNowStatus)).CreateAlias("carid", "t0").Add(NHibernate.Criterion.Restrictions.Eq("t0.id", car.id)).SetMaxResults(1).UniqueResult<CarNowStatus>();
                if (mCarNowStatus != null)
                {
                    mCarNowStatus.rfidid = rfidpoints;
                    mCarNowStatus.errorcode = CARERROR;
                    if (!Middle.updateDB(_sesson, mCarNowStatus, ref strError))
                    {
                        return false;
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
                // Clears this thread's session, so the next getSession opens a fresh one.
                HibernateSessionFactory.closeSession();
            }
        }
    }
}
