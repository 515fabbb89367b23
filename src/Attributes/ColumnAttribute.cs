/*
 * Carries per-property column settings (name, nullability, character length, decimal digits and
 * precision, and a default value) that the query builders read through reflection. It also rejects
 * a character length on a few non-text property types. Each constructor overload sets some of the
 * settings and leaves the rest at their defaults, and the getters expose them read-only. The
 * static Validate overloads check one property or every public property of a type, throwing on the
 * first mismatch.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace EvdeBex.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute : Attribute
    {
        /// <summary>
        /// Matched by exact type, so only these four types are rejected when they carry a
        /// charLength; for example long, decimal or bool? pass Validate with a charLength set.
        /// </summary>
        private readonly static List<Type> CharLengthNotUseTypes = new List<Type>() { typeof(bool), typeof(int), typeof(int?), typeof(DateTime) };

        private string columnName;
        /// <summary>
        /// Starts true, so a column stays nullable unless an overload taking nullable sets false.
        /// </summary>
        private bool nullable = true;
        /// <summary>
        /// Null means no length was given, so GetColumn falls back to nvarchar(255).
        /// </summary>
        private int? charLength;
        /// <summary>
        /// Null means no precision was given; GetColumn then uses 4,2 and ignores maxDigit, which
        /// stays 0 when unset.
        /// </summary>
        private int? precision;
        private int maxDigit;
        string defaultValue;
        /// <summary>
        /// Each overload sets only its own arguments. A lone int is read as charLength, while two
        /// ints are maxDigit then precision, so [Column(10, 2)] on a decimal property yields
        /// decimal(10,2) in GetColumn.
        /// </summary>
        public ColumnAttribute(string columnName)
        {
            this.columnName = columnName;
        }
        public ColumnAttribute(bool nullable)
        {
            this.nullable = nullable;
        }
        public ColumnAttribute(int charLength)
        {
            this.charLength = charLength;
        }
        public ColumnAttribute(int maxDigit, int precision)
        {
            this.maxDigit = maxDigit;
            this.precision = precision;
        }
        public ColumnAttribute(int maxDigit, int precision, bool nullable)
        {
            this.maxDigit = maxDigit;
            this.precision = precision;
            this.nullable = nullable;
        }

        public ColumnAttribute(int maxDigit, int precision, bool nullable, string defaultValue)
        {
            this.maxDigit = maxDigit;
            this.precision = precision;
            this.nullable = nullable;
            this.defaultValue = defaultValue;
        }

        public ColumnAttribute(int maxDigit, int precision, string columnName)
        {
            this.maxDigit = maxDigit;
            this.precision = precision;
            this.columnName = columnName;
        }

        public ColumnAttribute(int maxDigit, int precision, string columnName, string defaultValue)
        {
            this.maxDigit = maxDigit;
            this.precision = precision;
            this.columnName = columnName;
            this.defaultValue = defaultValue;
        }
        public ColumnAttribute(string columnName, int charLength)
        {
            this.charLength = charLength;
            this.columnName = columnName;
        }
        public ColumnAttribute(string columnName, bool nullable)
        {
            this.nullable = nullable;
            this.columnName = columnName;
        }
        public ColumnAttribute(string columnName, bool nullable, string defaultValue)
        {
            this.nullable = nullable;
            this.columnName = columnName;
            this.defaultValue = defaultValue;
        }
        public ColumnAttribute(string columnName, string defaultValue)
        {
            this.columnName = columnName;
            this.defaultValue = defaultValue;
        }

        public ColumnAttribute(bool nullable, int charLength)
        {
            this.nullable = nullable;
            this.charLength = charLength;
        }
        public ColumnAttribute(bool nullable, string defaultValue)
        {
            this.nullable = nullable;
            this.defaultValue = defaultValue;
        }
        public ColumnAttribute(string columnName, int charLength, bool nullable)
        {
            this.columnName = columnName;
            this.nullable = nullable;
            this.charLength = charLength;
        }
        /// <summary>
        /// Scans GetProperties, which returns public properties only. It throws on the first
        /// property whose Column attribute has a charLength and whose type is in the rejected list;
        /// a type with no such property passes silently.
        /// </summary>
        public static void Validate(Type type)
        {
            foreach (var property in type.GetProperties())
            {
                if (Attribute.GetCustomAttribute(property, typeof(ColumnAttribute)) is ColumnAttribute columnAttribute && columnAttribute.charLength != null && CharLengthNotUseTypes.Contains(property.PropertyType))
                    throw new Exception(string.Format("You must remove charLength for: <{0} {1}>. Column attribute has charLength for only string type properties", property.PropertyType, property.Name));
            }
        }
        /// <summary>
        /// Same check for one property; GetColumn calls this before building each column
        /// definition, so a bad charLength stops table or column creation.
        /// </summary>
        public static void Validate(PropertyInfo property)
        {
            if (Attribute.GetCustomAttribute(property, typeof(ColumnAttribute)) is ColumnAttribute columnAttribute && columnAttribute.charLength != null && CharLengthNotUseTypes.Contains(property.PropertyType))
                throw new Exception(string.Format("You must remove charLength for: <{0} {1}>. Column attribute has charLength for only string type properties", property.PropertyType, property.Name));
        }
        public string ColumnName
        {
            get { return columnName; }
        }
        public bool Nullable
        {
            get { return nullable; }
        }
        public int? CharLength
        {
            get { return charLength; }
        }
        public int? Precision
        {
            get { return precision; }
        }
        public int MaxDigit
        {
            get { return maxDigit; }
        }
        /// <summary>
        /// Returned as given and later placed inside Default(...) unchanged, so a text default must
        /// carry its own quotes.
        /// </summary>
        public string DefaultValue
        {
            get { return defaultValue; }
        }
    }
}
