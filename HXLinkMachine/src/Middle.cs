/*
 * Database writes shared by the jobs, each flushed at once so the change reaches the database
 * before the caller goes on; a failure returns false with the message in strError. Also tells
 * where a service's program is installed, the folder that holds its Config directory.
 */
using NHibernate;
using System;

namespace HX_LinkMachine
{
    public static class Middle
    {
        public static bool changeDB(ISession _session, object entity, ref string strError)
        {
            return write(_session, () => _session.SaveOrUpdate(entity), ref strError);
        }

        public static bool updateDB(ISession _session, object entity, ref string strError)
        {
            return write(_session, () => _session.Update(entity), ref strError);
        }

        public static bool deleteDB(ISession _session, object entity, ref string strError)
        {
            return write(_session, () => _session.Delete(entity), ref strError);
        }

        private static bool write(ISession _session, Action action, ref string strError)
        {
            try
            {
                action();
                _session.Flush();
                return true;
            }
            catch (Exception ex)
            {
                strError = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// This program is the HXAGV service, so its install folder is the folder of its own
        /// build output.
        /// </summary>
        public static string GetWindowsServiceInstallPath(string serviceName)
        {
            return AppContext.BaseDirectory;
        }
    }
}
