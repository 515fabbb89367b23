#if MSSQL
using EvdeBex.Mssql;
#else
using EvdeBex.Postgresql;
#endif
using Xunit;

namespace Tests
{
    public class ModelTests
    {
        static (Category fruit, Category tools) Fresh(string db)
        {
            Sql.Drop(db);
            Manage.MakeMigration(db);
            var fruit = new Category { Title = "Fruit" };
            fruit.CategoryId = fruit.Save(db);
            var tools = new Category { Title = "Tools" };
            tools.CategoryId = tools.Save(db);
            new Product { Name = "Apple", Price = 1.25m, Stock = 3, Category = fruit }.Save(db);
            new Product { Name = "Pear", Price = 2.50m, InStock = true, Category = fruit }.Save(db);
            new Product { Name = "Saw", Price = 19.99m, Stock = 1, Category = tools }.Save(db);
            return (fruit, tools);
        }

        [Fact]
        public void SaveInsertsThenUpdates()
        {
            string db = Sql.Prefix + "save";
            var (fruit, _) = Fresh(db);
            var plum = new Product { Name = "Plum", Price = 0.75m, Category = fruit };

            plum.ProductId = plum.Save(db);
            Assert.Equal(4, plum.ProductId);
            plum.Price = 0.80m;
            Assert.Equal(1, plum.Save(db));

            var stored = Model<Product>.GetbyId(db, 4);
            Assert.Equal(0.80m, stored.Price);
            Assert.Equal(fruit.CategoryId, stored.Category.CategoryId);
            Assert.True(stored.Added > DateTime.Now.AddDays(-1));

            var gear = new Part { Name = "Gear", NameNote = "spare", Drawing = new byte[] { 1, 2, 3 }, Serial = 5000000000, Cost = 2.5m, Mass = 0.25 };
            gear.PartId = gear.Save(db);
            new Part { Name = "Tooth", Parent = gear }.Save(db);
            var storedGear = Model<Part>.Get(db, p => p.Name == "Gear" && p.NameNote == "spare").Single();
            Assert.Equal(new byte[] { 1, 2, 3 }, storedGear.Drawing);
            Assert.Equal(((long?)5000000000, (decimal?)2.5m, (double?)0.25, (int?)0), (storedGear.Serial, storedGear.Cost, storedGear.Mass, storedGear.Rank));
            var tooth = Model<Part>.Get(db, p => p.Name == "Tooth").Single();
            Assert.Equal(gear.PartId, tooth.Parent.PartId);
            Assert.Null(tooth.Parent.Name);
        }

        [Fact]
        public void GetReadsAllOrWhatMatches()
        {
            string db = Sql.Prefix + "get";
            var (fruit, tools) = Fresh(db);

            Assert.Equal(3, Model<Product>.Get(db).Count);
            Assert.Equal("Pear", Model<Product>.Get(db, p => p.Name == "Pear").Single().Name);
            Assert.Equal(2, Model<Product>.Get(db, p => p.Price > 2).Count);
            Assert.Equal("Pear", Model<Product>.Get(db, p => p.InStock == true).Single().Name);
            Assert.Equal("Pear", Model<Product>.Get(db, p => p.Stock == null).Single().Name);
            Assert.Equal(new[] { "Apple", "Saw" }, Model<Product>.Get(db, p => p.Stock != null).Select(p => p.Name));
            Assert.Equal("Saw", Model<Product>.Get(db, p => p.Category.CategoryId == tools.CategoryId).Single().Name);
            Assert.Equal("O'Brien", Model<Category>.GetbyId(db, new Category { Title = "O'Brien" }.Save(db)).Title);
            Assert.Equal("O'Brien", Model<Category>.Get(db, c => c.Title == "O'Brien").Single().Title);
            new Category { Title = "12\" Saws" }.Save(db);
            Assert.Equal("12\" Saws", Model<Category>.Get(db, c => c.Title == "12\" Saws").Single().Title);
            Assert.Equal("Pear", Model<Product>.Get(db, p => string.Concat(p.Name, "!") == "Pear!").Single().Name);
            Assert.Equal("Fruit", Model<Category>.GetbyId(db, fruit.CategoryId).Title);
        }

        [Fact]
        public void GetCountCountsAllOrWhatMatches()
        {
            string db = Sql.Prefix + "count";
            var (fruit, _) = Fresh(db);

            Assert.Equal(3, Model<Product>.GetCount(db));
            Assert.Equal(2, Model<Product>.GetCount(db, p => p.Category.CategoryId == fruit.CategoryId));
#if !MSSQL
            Assert.Equal(3, Model<Product>.GetCount().ToCount(db));
#endif
        }

        [Fact]
        public void DeleteThenRestoreKeepsTheKey()
        {
            string db = Sql.Prefix + "restore";
            Fresh(db);
            var saw = Model<Product>.GetbyId(db, 3);
            Assert.Equal(1, saw.Delete(db));
            Assert.Equal(2, Model<Product>.GetCount(db));

            Assert.Equal(1, saw.Restore(db));
            Assert.Equal("Saw", Model<Product>.GetbyId(db, 3).Name);
            saw.ProductId = 7;
            Assert.Equal(1, saw.Restore(db));
            Assert.Equal(8, new Product { Name = "Fig", Price = 3, Category = saw.Category }.Save(db));
        }

        [Fact]
        public void KeyWithColumnNameAndTableAttributeAreUsed()
        {
            string db = Sql.Prefix + "item";
            Fresh(db);
            var item = new Item { Name = "Box", Weight = 1 };
            item.Code = item.Save(db);

            Assert.Equal("goods", Model<Item>.TableName, ignoreCase: true);
            Assert.Equal("Box", Model<Item>.GetbyId(db, item.Code).Name);
            Assert.Equal(1, item.Delete(db));
        }
    }
}
