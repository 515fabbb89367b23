using System.Linq.Expressions;
#if MSSQL
using EvdeBex.Mssql;
#else
using EvdeBex.Postgresql;
#endif
using Xunit;

namespace Tests
{
    public class ChainTests
    {
        static string Fresh()
        {
            const string db = Sql.Prefix + "chain";
            Sql.Drop(db);
            Manage.MakeMigration(db);
            var fruit = new Category { Title = "Fruit" };
            fruit.CategoryId = fruit.Save(db);
            var tools = new Category { Title = "Tools" };
            tools.CategoryId = tools.Save(db);
            new Product { Name = "Pear", Price = 2.50m, InStock = true, Category = fruit }.Save(db);
            new Product { Name = "Apple", Price = 1.25m, Category = fruit }.Save(db);
            new Product { Name = "Saw", Price = 19.99m, Category = tools }.Save(db);
            new Product { Name = "Axe", Price = 19.99m, Category = tools }.Save(db);
            return db;
        }

        static string Joined => Model<Product>.Join<Category>(p => p.Category.CategoryId, c => c.CategoryId);

        [Fact]
        public void JoinWhereOrderAndPage()
        {
            string db = Fresh();

            var fruit = Joined.Where<Category>(c => c.Title == "Fruit").ToModelList<Product>(db);
            Assert.Equal(2, fruit.Count);
#if !MSSQL
            Assert.All(fruit, p => Assert.Equal("Fruit", p.Category.Title));
#endif

            var both = Joined.Where<Product, Category>(p => p.Price > 2, ExpressionType.AndAlso, c => c.Title == "Fruit").ToModelList<Product>(db);
            Assert.Equal("Pear", both.Single().Name);
            var either = Joined.Where<Product, Category>(p => p.Price < 2, ExpressionType.OrElse, c => c.Title == "Tools").ToModelList<Product>(db);
            Assert.Equal(3, either.Count);

            var byPrice = Joined.OrderByDesc<Product>(p => p.Price).OffsetFetch(1, 2).ToModelList<Product>(db);
            Assert.Equal(new[] { 19.99m, 2.50m }, byPrice.Select(p => p.Price));
            var byTwo = Joined.OrderBy<Product>(p => p.Price, p => p.ProductId).ToModelList<Product>(db);
            Assert.Equal(new[] { 2, 1, 3, 4 }, byTwo.Select(p => p.ProductId));
            Assert.Equal(new[] { "Apple", "Axe", "Pear", "Saw" }, Joined.OrderBy<Product>(p => p.Name).ToModelList<Product>(db).Select(p => p.Name));
            Assert.Equal(new[] { "Apple", "Pear", "Axe", "Saw" }, Joined.OrderBy<Product>(p => p.Price, p => p.Name).ToModelList<Product>(db).Select(p => p.Name));
            Assert.Equal(new[] { "Apple", "Axe", "Pear", "Saw" }, Joined.OrderBy<Product>(p => p.Name, p => p.Price).ToModelList<Product>(db).Select(p => p.Name));
            Assert.Equal("Saw", Joined.OrderByDesc<Product>(p => p.Name).ToModelList<Product>(db).First().Name);
            var table = Joined.OrderBy<Category>(c => c.Title).ToDataList(db);
            Assert.Equal(4, table.Rows.Count);
            Assert.Equal("Tools", table.Rows[3]["title"]);
        }

        [Fact]
        public void JoinAThirdTableAndOrderByStringProperty()
        {
            string db = Fresh();
            foreach (var name in new[] { "d", "b", "c", "a" })
                new Item { Name = name }.Save(db);
            string query = Joined.Join<Product, Item>(p => p.ProductId, i => i.Code);

            Assert.Equal(new[] { "Axe", "Apple", "Saw", "Pear" }, query.OrderBy<Item>(i => i.Name).ToModelList<Product>(db).Select(p => p.Name));
            Assert.Equal(new[] { "Apple", "Saw" }, query.OrderBy<Item>(i => i.Name, i => i.Weight).OffsetFetch(1, 2).ToModelList<Product>(db).Select(p => p.Name));
            Assert.Equal("Pear", query.OrderByDesc<Item>(i => i.Name).ToModelList<Product>(db).First().Name);
        }
    }
}
