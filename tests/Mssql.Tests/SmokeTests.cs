using EvdeBex.Mssql;
using Xunit;
namespace Mssql.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Smoke()
        {
            Sql.Drop("ms_smoke");
            Manage.MakeMigration("ms_smoke");
            var fruit = new Category { Title = "Fruit" };
            fruit.CategoryId = fruit.Save("ms_smoke");
            Assert.Equal(1, fruit.CategoryId);
            var p = new Product { Name = "Apple", Price = 1.25m, Category = fruit, Stock = 2 };
            p.ProductId = p.Save("ms_smoke");
            Assert.Equal(1, p.ProductId);
            var got = Model<Product>.GetbyId("ms_smoke", 1);
            Assert.Equal(1.25m, got.Price);
            Assert.Equal("Apple", got.Name);
        }
    }
}
