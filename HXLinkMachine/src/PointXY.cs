/*
 * Tagged point: an rfid as text plus x and y coordinates, as returned by BaseCar.getPointList.
 */
using Domain;
using HX_LinkMachine;
using NHibernate;
using NHibernate.Criterion;

namespace HX_LinkMachine
{
    public class PointXY
    {
        public virtual string rfid { get; set; }
        public virtual float nowx { get; set; }
        public virtual float nowy { get; set; }
    }
}
