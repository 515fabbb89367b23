/*
 * Marks the key property; GetColumn makes it an IDENTITY(1,1) PRIMARY KEY column.
 */
using System;

namespace EvdeBex.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
    }
}
