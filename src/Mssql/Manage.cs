/*
 * Brings a database in line with the model classes of the assembly that calls MakeMigration,
 * either creating it from scratch or altering it.
 */
using System.Reflection;

namespace EvdeBex.Mssql
{

    public static class Manage
    {
        public static void MakeMigration(string databaseName)
        {
            // The assembly is captured here, because inside DataConnection the calling assembly
            // would be this library.
            Assembly asm = Assembly.GetCallingAssembly();

            if (DataConnection.CheckDatabase(databaseName) == true)
            {
                DataConnection.AlterTables(databaseName, asm);
                DataConnection.CheckMigration(databaseName);
            }
            else
            {
                DataConnection.CreateDatabase(databaseName);
                DataConnection.CreateMigrationTable(databaseName);
                DataConnection.CreateTables(databaseName, asm);
            }
        }
    }
}
