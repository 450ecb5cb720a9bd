/*
 * SQL Server 2012 dialect that maps DbType.String to nvarchar of the declared length.
 */
using log4net;
using System;
using System.Data;
using NHibernate.Dialect;

namespace HX_LinkMachine.Config
{
    public class SQLServerNativeDialect : MsSql2012Dialect
    {
        public SQLServerNativeDialect() : base()
        {
            RegisterColumnType( DbType.String, "nvarchar($l)");
        }
    }
}
