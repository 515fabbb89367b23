using EvdeBex.Attributes;
#if MSSQL
using EvdeBex.Mssql;
#else
using EvdeBex.Postgresql;
#endif

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // An ordinary app assembly holds interfaces too; MakeMigration must pass over them.
    public interface IPriced
    {
        decimal Price { get; }
    }

    public class Category : Model<Category>
    {
        [PrimaryKey]
        public int CategoryId { get; set; }
        [Column(false, 50)]
        public string Title { get; set; }
    }

    public class Product : Model<Product>, IPriced
    {
        [PrimaryKey]
        public int ProductId { get; set; }
        [Column("product_name", 100)]
        public string Name { get; set; }
        [Column(10, 2, false)]
        public decimal Price { get; set; }
        [Column(false, "1")]
        public bool InStock { get; set; }
        public int? Stock { get; set; }
        [Column(true, "getdate()")]
        public DateTime Added { get; set; }
        [ForeignKey("CASCADE")]
        public Category Category { get; set; }
    }

    [Table("Goods")]
    public class Item : Model<Item>
    {
        [PrimaryKey, Column("item_code")]
        public int Code { get; set; }
        public string Name { get; set; }
        public double Weight { get; set; }
    }

    // A part may hang under another part of its own table.
    public class Part : Model<Part>
    {
        [PrimaryKey]
        public int PartId { get; set; }
        [Column("label")]
        public string Name { get; set; }
        public string NameNote { get; set; }
        public byte[] Drawing { get; set; }
        public long? Serial { get; set; }
        public decimal? Cost { get; set; }
        public double? Mass { get; set; }
        [Column(true, "0")]
        public int? Rank { get; set; }
        [ForeignKey]
        public Part Parent { get; set; }
    }
}
