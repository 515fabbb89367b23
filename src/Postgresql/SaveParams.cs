/*
 * A plain holder with no logic of its own. The constructor only creates the two lists, so DbTypes
 * and PropertyValues start empty, while the strings and primary-key members start at their default
 * values.
 */
using NpgsqlTypes;

namespace EvdeBex.Postgresql
{
    internal class SaveParams
    {
        public SaveParams()
        {
            this.DbTypes = new List<NpgsqlDbType>();
            PropertyValues = new List<object>();
        }
        public List<NpgsqlDbType> DbTypes { get; set; }
        public string PKColumnName { get; set; }
        public object PKValue { get; set; }
        public NpgsqlDbType PKDbType { get; set; }
        public string Properties { get; set; }
        public string PropParameters { get; set; }
        public List<object> PropertyValues { get; set; }
        public string FieldSetQuery { get; set; }
        public string QueryWhere { get; set; }
    }
}
