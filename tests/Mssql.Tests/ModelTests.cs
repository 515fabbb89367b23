using EvdeBex.Mssql;
using Xunit;

namespace Mssql.Tests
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
            var (fruit, _) = Fresh("ms_save");
            var plum = new Product { Name = "Plum", Price = 0.75m, Category = fruit };

            plum.ProductId = plum.Save("ms_save");
            Assert.Equal(4, plum.ProductId);
            plum.Price = 0.80m;
            Assert.Equal(1, plum.Save("ms_save"));

            var stored = Model<Product>.GetbyId("ms_save", 4);
            Assert.Equal(0.80m, stored.Price);
            Assert.Equal(fruit.CategoryId, stored.Category.CategoryId);
            Assert.True(stored.Added > DateTime.Now.AddDays(-1));
        }

        [Fact]
        public void SaveSendsOtherValueTypesForTheServerToRead()
        {
            Fresh("ms_types");
            var item = new Item { Name = "Box", Weight = 2.5 };
            item.Code = item.Save("ms_types");

            Assert.Equal(2.5, Model<Item>.GetbyId("ms_types", item.Code).Weight);
        }

        [Fact]
        public void GetReadsAllOrWhatMatches()
        {
            var (fruit, tools) = Fresh("ms_get");

            Assert.Equal(3, Model<Product>.Get("ms_get").Count);
            Assert.Equal("Pear", Model<Product>.Get("ms_get", p => p.Name == "Pear").Single().Name);
            Assert.Equal(2, Model<Product>.Get("ms_get", p => p.Price > 2).Count);
            Assert.Equal("Pear", Model<Product>.Get("ms_get", p => p.InStock == true).Single().Name);
            Assert.Equal("Pear", Model<Product>.Get("ms_get", p => p.Stock == null).Single().Name);
            Assert.Equal("Saw", Model<Product>.Get("ms_get", p => p.Category.CategoryId == tools.CategoryId).Single().Name);
            Assert.Equal("O'Brien", Model<Category>.GetbyId("ms_get", new Category { Title = "O'Brien" }.Save("ms_get")).Title);
            Assert.Equal("O'Brien", Model<Category>.Get("ms_get", c => c.Title == "O'Brien").Single().Title);
            Assert.Equal("Fruit", Model<Category>.GetbyId("ms_get", fruit.CategoryId).Title);
        }

        [Fact]
        public void GetCountCountsAllOrWhatMatches()
        {
            var (fruit, _) = Fresh("ms_count");

            Assert.Equal(3, Model<Product>.GetCount("ms_count"));
            Assert.Equal(2, Model<Product>.GetCount("ms_count", p => p.Category.CategoryId == fruit.CategoryId));
        }

        [Fact]
        public void DeleteThenRestoreKeepsTheKey()
        {
            Fresh("ms_restore");
            var apple = Model<Product>.GetbyId("ms_restore", 1);
            var saw = Model<Product>.GetbyId("ms_restore", 3);
            Assert.Equal(1, saw.Delete("ms_restore"));
            Assert.Equal(1, apple.Delete("ms_restore"));
            Assert.Equal(1, Model<Product>.GetCount("ms_restore"));

            Assert.Equal(1, saw.Restore("ms_restore"));
            Assert.Equal("Saw", Model<Product>.GetbyId("ms_restore", 3).Name);
            Assert.Equal(4, new Product { Name = "Fig", Price = 3, Category = saw.Category }.Save("ms_restore"));
        }

        [Fact]
        public void KeyWithColumnNameAndTableAttributeAreUsed()
        {
            Fresh("ms_item");
            var item = new Item { Name = "Box", Weight = 1 };
            item.Code = item.Save("ms_item");

            Assert.Equal("Goods", Model<Item>.TableName);
            Assert.Equal("Box", Model<Item>.GetbyId("ms_item", item.Code).Name);
            Assert.Equal(1, item.Delete("ms_item"));
        }
    }
}
