/*
 * Rows the database tests write, each saved through Middle.changeDB in a session of its own, and
 * queries to read them back. Codes and rfids are new on every call, so runs never meet.
 */
using Domain;
using HX_LinkMachine;
using NHibernate.Criterion;
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HXAGV.Tests
{
    public static class TestData
    {
        /// <summary>
        /// Starts at a random value from 1000 to 999999999 so rfids differ between runs; each
        /// increment gives a new digit string, well below int.MaxValue for the tests' int.Parse.
        /// </summary>
        private static int rfid = new Random().Next(1000, 1000000000);

        public static string NewRfid()
        {
            return Interlocked.Increment(ref rfid).ToString();
        }

        public static string NewCode()
        {
            // Keeps 12 of the 32 hex digits of a new Guid.
            return Guid.NewGuid().ToString("N").Substring(0, 12);
        }

        /// <summary>
        /// Each save uses its own session, closed in finally even when the Assert throws; the
        /// entity is returned so callers can read its id.
        /// </summary>
        public static T Save<T>(T entity)
        {
            string error = "";
            try
            {
                Assert.True(Middle.changeDB(HibernateSessionFactory.getSession(), entity, ref error), error);
                return entity;
            }
            finally
            {
                HibernateSessionFactory.closeSession();
            }
        }

        public static IList<T> Find<T>(params ICriterion[] criteria) where T : class
        {
            try
            {
                NHibernate.ICriteria query = HibernateSessionFactory.getSession().CreateCriteria<T>();
                foreach (ICriterion criterion in criteria)
                {
                    query.Add(criterion);
                }
                // Ordering by id ascending lets callers take the last row as the newest.
                return query.AddOrder(Order.Asc("id")).List<T>();
            }
            finally
            {
                HibernateSessionFactory.closeSession();
            }
        }

        public static T Get<T>(int id) where T : class
        {
            // Throws when no row has the id.
            return Find<T>(Restrictions.IdEq(id))[0];
        }

        public static CarError Status(string msg)
        {
            // Tests never write CarError rows, so each message looked up must already be in the
            // database.
            return Find<CarError>(Restrictions.Eq("msg", msg))[0];
        }

        public static Cars NewCar(params Lines[] lines)
        {
            // With no lines given, the car gets an empty line list.
            return Save(new Cars { carcode = NewCode(), ip = NewCode(), isuse = 1, lines = new List<Lines>(lines) });
        }

        public static Points NewPoint()
        {
            return Save(new Points { rfid = NewRfid(), x = 1.5f, y = 2.5f });
        }

        public static CarNowStatus NewStatus(Cars car, string msg, Points point)
        {
            return Save(new CarNowStatus { carid = car, errorcode = Status(msg), rfidid = point });
        }
    }
}
