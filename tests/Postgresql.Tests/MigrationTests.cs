/*
 * Checks EvdeBex migrations on PostgreSQL. A fresh database must get column types, nullability,
 * defaults, a cascading foreign key and migration records. A rerun must restore declared parts and
 * drop ones that no model owns, unless a vanished column holds data. It also checks mixed-case
 * database names and that Column validation rejects a length on an int.
 */
using EvdeBex.Attributes;
using EvdeBex.Postgresql;
using Xunit;

namespace Tests
{
    public class MigrationTests
    {
        /// <summary>
        /// The query builds one text per column, such as "integer(32,0) NO -" for a non-null
        /// integer with no default; PostgreSQL reports integer's precision as 32 with scale 0, and
        /// '-' stands for a missing default.
        /// </summary>
        const string Columns = "SELECT data_type || coalesce('(' || character_maximum_length || ')', '') || coalesce('(' || numeric_precision || ',' || numeric_scale || ')', '') || ' ' || is_nullable || ' ' || coalesce(column_default, '-') FROM information_schema.columns WHERE table_name = $1 AND column_name = $2";

        [Fact]
        public void NewDatabaseGetsMigrationsAndOneTablePerModel()
        {
            Sql.Drop("pg_new");
            Manage.MakeMigration("pg_new");

            Assert.Equal("integer(32,0) NO -", Sql.Scalar("pg_new", Columns, "products", "productid"));
            Assert.Equal("character varying(100) YES -", Sql.Scalar("pg_new", Columns, "products", "product_name"));
            Assert.Equal("numeric(10,2) NO -", Sql.Scalar("pg_new", Columns, "products", "price"));
            Assert.Equal("boolean NO true", Sql.Scalar("pg_new", Columns, "products", "instock"));
            Assert.Equal("timestamp without time zone YES CURRENT_TIMESTAMP", Sql.Scalar("pg_new", Columns, "products", "added"));
            Assert.Equal("character varying(50) NO -", Sql.Scalar("pg_new", Columns, "categories", "title"));
            Assert.Equal("numeric(4,2) YES -", Sql.Scalar("pg_new", Columns, "parts", "cost"));
            Assert.Equal("integer(32,0) YES 0", Sql.Scalar("pg_new", Columns, "parts", "rank"));
            // The foreign key from products to categories must delete products together with their
            // category.
            Assert.Equal("CASCADE", Sql.Scalar("pg_new", "SELECT delete_rule FROM information_schema.referential_constraints WHERE constraint_name = 'products_categories_categoryid_fk'"));
            Assert.Equal(7, Migration.GetCount("pg_new", m => m.Table_Name == "products"));
            Assert.Equal(2, Migration.GetCount("pg_new", m => m.Table_Name == "categories"));
            Assert.Equal("item_code", Migration.Get("pg_new", m => m.PropertyName == "Code").Single().ColumnName);
        }

        [Fact]
        public void ExistingDatabaseAddsWhatIsMissingAndDropsWhatVanished()
        {
            Sql.Drop("pg_existing");
            Manage.MakeMigration("pg_existing");
            Sql.Scalar("pg_existing", "ALTER TABLE products DROP COLUMN stock; DROP TABLE goods;");
            // Ghosts and oldcode have no owning model. The migration rows saved next claim them
            // for a missing assembly and a property that Product lacks.
            Sql.Scalar("pg_existing", "CREATE TABLE ghosts (ghostid int, categoryid int REFERENCES categories(categoryid)); ALTER TABLE products ADD oldcode int;");
            new Migration { AssemblyQualifiedName = "Gone.Ghost, Gone", Model_Name = "Ghost", Table_Name = "ghosts", PropertyName = "GhostId", ColumnName = "ghostid", PropertyType = "Int32" }.Save("pg_existing");
            new Migration { AssemblyQualifiedName = typeof(Product).AssemblyQualifiedName, Model_Name = "Product", Table_Name = "products", PropertyName = "OldCode", ColumnName = "oldcode", PropertyType = "Int32" }.Save("pg_existing");

            Manage.MakeMigration("pg_existing");

            Assert.Equal("integer(32,0) YES -", Sql.Scalar("pg_existing", Columns, "products", "stock"));
            Assert.Equal(1L, Sql.Count("pg_existing", "SELECT COUNT(*) FROM information_schema.tables WHERE table_name = 'goods'"));
            Assert.Equal(0L, Sql.Count("pg_existing", "SELECT COUNT(*) FROM information_schema.tables WHERE table_name = 'ghosts'"));
            Assert.Equal(0L, Sql.Count("pg_existing", "SELECT COUNT(*) FROM information_schema.columns WHERE column_name = 'oldcode'"));
            Assert.Equal(0, Migration.GetCount("pg_existing", m => m.Table_Name == "ghosts" || m.PropertyName == "OldCode"));
            Assert.Equal(7, Migration.GetCount("pg_existing", m => m.Table_Name == "products"));
        }

        [Fact]
        public void VanishedColumnWithDataIsKept()
        {
            Sql.Drop("pg_kept");
            Manage.MakeMigration("pg_kept");
            // Unlike oldcode in the previous test, this vanished column holds a row's value. The
            // rerun must keep both the column and its migration record rather than drop them.
            Sql.Scalar("pg_kept", "ALTER TABLE goods ADD note text; INSERT INTO goods (name, weight, note) VALUES ('x', 1, 'kept');");
            new Migration { AssemblyQualifiedName = typeof(Item).AssemblyQualifiedName, Table_Name = "goods", PropertyName = "Note", ColumnName = "note" }.Save("pg_kept");

            Manage.MakeMigration("pg_kept");

            Assert.Equal("kept", Sql.Scalar("pg_kept", "SELECT note FROM goods"));
            Assert.Equal(1, Migration.GetCount("pg_kept", m => m.PropertyName == "Note"));
        }

        [Fact]
        public void MixedCaseDatabaseNameIsUsedAsMakeMigrationMadeIt()
        {
            // The test clears shop2 in lower case while the library is given Shop2, so
            // MakeMigration, Save and GetCount must all reach the same database under that name.
            Sql.Drop("shop2");
            Manage.MakeMigration("Shop2");
            new Category { Title = "Fruit" }.Save("Shop2");

            Assert.Equal(1, Model<Category>.GetCount("Shop2"));
        }

        [Fact]
        public void CharLengthOnIntIsRejected()
        {
            // A character length on an int property must throw, and the message must name the
            // property.
            var error = Assert.Throws<Exception>(() => ColumnAttribute.Validate(typeof(BadLength)));
            Assert.Contains("Count", error.Message);
        }

        class BadLength
        {
            [Column(10)]
            public int Count { get; set; }
        }
    }
}
