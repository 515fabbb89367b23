/*
 * Entity for one migration record row, naming an assembly, model, table, property and column, with
 * an integer primary key and a creation date column that has a default.
 */
using EvdeBex.Attributes;
using System;

namespace EvdeBex.Postgresql
{
    public class Migration : Model<Migration>
    {
        [PrimaryKey]
        public int MigrationId { get; set; }
        public string? AssemblyQualifiedName { get; set; }
        public string? Model_Name { get; set; }
        public string? Table_Name { get; set; }
        public string? PropertyType { get; set; }
        public string? PropertyName { get; set; }
        public string? ColumnName { get; set; }

        [Column(true, "getdate()")]
        public DateTime CreatedDate { get; set; }
    }
}
