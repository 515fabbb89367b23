/*
 * Brings a named PostgreSQL database in line with the model classes of the calling assembly. An
 * existing database has its tables altered and its migrations checked. A missing one is created,
 * then given its migration table and tables.
 */
using System;
using System.Reflection;

using Npgsql;
using System.Globalization;

namespace EvdeBex.Postgresql
{
    public static class Manage
    {
        public static void MakeMigration(string databaseName)
        {
            var culture = new CultureInfo("en-US");
            // The thread culture is fixed to en-US so lowercasing names is not affected by culture
            // rules such as Turkish dotted and dotless i.
            System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            databaseName = databaseName.ToLower(culture);
            Assembly callingAssembly = Assembly.GetCallingAssembly();
            if (DataConnection.CheckDatabase(databaseName))
            {
                #region Usual Db checks
                DataConnection.AlterTables(databaseName, callingAssembly);
                DataConnection.CheckMigration(databaseName);
                #endregion
            }
            else
            {
                #region New Database Creation
                DataConnection.CreateDatabase(databaseName);
                DataConnection.CreateMigrationTable(databaseName);
                DataConnection.CreateTables(databaseName, callingAssembly);
                #endregion
            }

        }
    }
}
