/*
 * Two EvdeBex models for the example app: Category, and Product, which refers to one Category
 * through a foreign key, with attributes setting keys and column limits.
 */
using EvdeBex.Attributes;
using EvdeBex.Postgresql;

namespace Example
{
    public class Category : Model<Category>
    {
        [PrimaryKey]
        public int CategoryId { get; set; }
        [Column(false, 50)]
        public string Title { get; set; }
    }

    public class Product : Model<Product>
    {
        [PrimaryKey]
        public int ProductId { get; set; }
        [Column(false, 100)]
        public string Name { get; set; }
        [Column(10, 2, false)]
        public decimal Price { get; set; }
        [ForeignKey]
        public Category Category { get; set; }
    }
}
