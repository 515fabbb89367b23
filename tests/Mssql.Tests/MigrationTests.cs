/*
 * Checks EvdeBex migrations on SQL Server. A fresh database must get its tables with the declared
 * sizes, nullability and defaults, and its migration records. A rerun on a hand-altered database
 * must restore what the models declare and drop tables, columns and records that no model owns.
 */
using EvdeBex.Mssql;
using Xunit;

namespace Tests
{
    public class MigrationTests
    {
        /// <summary>
        /// Sql.Row joins these four values with spaces and writes a null as nothing. So "100   YES"
        /// reads as length 100, no precision, no scale, nullable, and " 10 2 NO" as no length,
        /// precision 10, scale 2, not nullable.
        /// </summary>
        const string Columns = "SELECT CHARACTER_MAXIMUM_LENGTH, NUMERIC_PRECISION, NUMERIC_SCALE, IS_NULLABLE FROM INFORMATION_SCHEMA.COLUMNS";

        [Fact]
        public void NewDatabaseGetsMigrationsAndOneTablePerModel()
        {
            Sql.Drop("ms_new");
            Manage.MakeMigration("ms_new");

            Assert.Equal("100   YES", Sql.Row("ms_new", Columns + " WHERE TABLE_NAME = 'Products' AND COLUMN_NAME = 'product_name'"));
            Assert.Equal(" 10 2 NO", Sql.Row("ms_new", Columns + " WHERE TABLE_NAME = 'Products' AND COLUMN_NAME = 'Price'"));
            Assert.Equal("50   NO", Sql.Row("ms_new", Columns + " WHERE TABLE_NAME = 'Categories' AND COLUMN_NAME = 'Title'"));
            Assert.Equal(" 4 2 YES", Sql.Row("ms_new", Columns + " WHERE TABLE_NAME = 'Parts' AND COLUMN_NAME = 'Cost'"));
            Assert.Equal(7, Migration.GetCount("ms_new", m => m.Table_Name == "Products"));
            Assert.Equal("item_code", Migration.Get("ms_new", m => m.PropertyName == "Code").Single().ColumnName);

            // The raw insert names neither InStock nor Added, so the checks below pass only if the
            // migration gave those columns defaults.
            Sql.Scalar("ms_new", "INSERT INTO Categories (Title) VALUES (N'Fruit'); INSERT INTO Products (product_name, Price, CategoryId) VALUES (N'Raw', 1, 1);");
            var raw = Model<Product>.GetbyId("ms_new", 1);
            Assert.True(raw.InStock);
            Assert.True(raw.Added > DateTime.Now.AddDays(-1));
            // Deleting category 1 must leave no product, since the only product refers to it.
            Model<Category>.GetbyId("ms_new", 1).Delete("ms_new");
            Assert.Equal(0, Model<Product>.GetCount("ms_new"));
        }

        [Fact]
        public void ExistingDatabaseAddsWhatIsMissingAndDropsWhatVanished()
        {
            Sql.Drop("ms_existing");
            Manage.MakeMigration("ms_existing");
            // The models still declare the Stock column and the Goods table, yet both are dropped
            // here. Ghosts and OldCode, which no model declares, are added with migration rows
            // claiming them, one naming an assembly called Gone.
            Sql.Scalar("ms_existing", "ALTER TABLE Products DROP COLUMN Stock; DROP TABLE Goods;");
            Sql.Scalar("ms_existing", "CREATE TABLE Ghosts (GhostId int, CategoryId int CONSTRAINT Ghosts_fk REFERENCES Categories(CategoryId)); ALTER TABLE Products ADD OldCode int;");
            new Migration { AssemblyQualifiedName = "Gone.Ghost, Gone", Model_Name = "Ghost", Table_Name = "Ghosts", PropertyName = "GhostId", ColumnName = "GhostId", PropertyType = "Int32" }.Save("ms_existing");
            new Migration { AssemblyQualifiedName = typeof(Product).AssemblyQualifiedName, Model_Name = "Product", Table_Name = "Products", PropertyName = "OldCode", ColumnName = "OldCode", PropertyType = "Int32" }.Save("ms_existing");

            Manage.MakeMigration("ms_existing");

            Assert.Equal("YES", Sql.Scalar("ms_existing", "SELECT IS_NULLABLE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Products' AND COLUMN_NAME = 'Stock'"));
            Assert.Equal(1, Sql.Count("ms_existing", "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'Goods'"));
            Assert.Equal(0, Sql.Count("ms_existing", "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'Ghosts'"));
            Assert.Equal(0, Sql.Count("ms_existing", "SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE COLUMN_NAME = 'OldCode'"));
            Assert.Equal(0, Migration.GetCount("ms_existing", m => m.Table_Name == "Ghosts" || m.PropertyName == "OldCode"));
            Assert.Equal(7, Migration.GetCount("ms_existing", m => m.Table_Name == "Products"));
        }
    }
}
