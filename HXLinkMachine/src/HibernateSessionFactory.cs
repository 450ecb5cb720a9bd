/*
 * Holds one NHibernate session factory for the process and one session for each thread. The static
 * constructor builds the factory from Config/hibernate.cfg.xml under the HXAGV service install
 * path. getSession reuses the thread's session while it is connected, and retries the factory
 * build if the first one failed. closeSession closes the session and clears it. Callers pair
 * getSession with closeSession in a finally block.
 */
using Domain;
using log4net;
using Newtonsoft.Json.Linq;
using NHibernate;
using System;
using System.Threading;

namespace HX_LinkMachine
{
    public class HibernateSessionFactory
    {

        private static readonly ILog logger = LogManager.GetLogger(typeof(HibernateSessionFactory));

        private static ISessionFactory sessionFactory;

        /// <summary>
        /// ThreadLocal keeps each thread's session apart, so concurrent callers never share one.
        /// </summary>
        private static ThreadLocal<ISession> threadLocal = new ThreadLocal<ISession>();


        static HibernateSessionFactory()
        {
            try
            {
                NHibernate.Cfg.Configuration cfg = new NHibernate.Cfg.Configuration().Configure(Middle.GetWindowsServiceInstallPath("HXAGV") + "/Config/hibernate.cfg.xml");
                sessionFactory = cfg.BuildSessionFactory();
            }
            catch (Exception ex)
            {
                // A failed build is logged only at Debug and leaves sessionFactory null until
                // getSession retries.
                logger.Debug("Hibernate加载配置文件失败");
            }


        }

        public static ISession getSession()
        {

            ISession session = threadLocal.Value;

            // A missing or disconnected session is replaced; the old one is not closed here.
            if (session == null || !(session.IsConnected))
            {

                if (sessionFactory == null)
                {
                    rebuildSessionFactory();
                }

                // Returns null while the factory is still null, and callers turn that into an
                // error.
                session = (sessionFactory != null) ? sessionFactory.OpenSession() : null;
                threadLocal.Value = session;
            }
            return session;
        }
        public static void rebuildSessionFactory()
        {
            
            try
            {
                NHibernate.Cfg.Configuration cfg = new NHibernate.Cfg.Configuration().Configure(Middle.GetWindowsServiceInstallPath("HXAGV") + "/Config/hibernate.cfg.xml");
                sessionFactory = cfg.BuildSessionFactory();
            }
            catch (Exception ex)
            {
                // Rethrows with the message only, which getSession's caller then receives.
                throw new Exception(ex.Message);
            }
        }
        public static void closeSession()
        {
            try
            {

                ISession session = threadLocal.Value;

                // Cleared before Close, so a failing Close still leaves the thread without this
                // session.
                threadLocal.Value = null;

                if (session != null)
                {
                    session.Close();
                  
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex.Message);
            }
        }
    }
}
