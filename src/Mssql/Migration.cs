/*
 * Each row records a model's assembly-qualified name with a table, property and column name.
 * CheckMigration compares these with the loaded types to find removed models and properties.
 */
using EvdeBex.Attributes;

namespace EvdeBex.Mssql
{
    public class Migration : Model<Migration>
    {
        [PrimaryKey]
        public int MigrationId { get; set; }
        public string AssemblyQualifiedName { get; set; }
        public string Model_Name { get; set; }
        public string Table_Name { get; set; }
        public string PropertyType { get; set; }
        public string PropertyName { get; set; }
        public string ColumnName { get; set; }
        [Column(true, "getdate()")]
        public DateTime CreatedDate { get; set; }
    }
}
