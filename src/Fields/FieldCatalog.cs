/*
 * Declares the data types a field may have, and a catalog that resolves a selector string to a
 * FieldDescriptor.
 */
using System;
using System.Text.Json;

namespace Bpm.DynamicQL.Fields
{
    public enum FieldDataType
    {
        String,
        Int,
        Decimal,
        Bool,
        Date,
        DateTime,
        Uuid,
        Json
    }

    public interface IFieldCatalog
    {
        FieldDescriptor Resolve(string selector);
    }

}
