/*
 * Declares two enums for file streams: FileStreamType gives each kind of stream a fixed integer
 * code, and FileStreamAttributes holds bit flags that can be combined.
 */
using System;

namespace AvServiceEngine.Ads
{
    // ReSharper disable once InconsistentNaming
    public enum FileStreamType
    {
        Unknown = 0,
        Data = 1,
        ExtendedAttributes = 2,
        SecurityData = 3,
        AlternateDataStream = 4,
        Link = 5,
        PropertyData = 6,
        ObjectId = 7,
        ReparseData = 8,
        SparseBlock = 9,
        TransactionData = 10,
    }

    /// <summary>
    /// Each member is its own bit, so ContainsSecurity | Sparse is 2 + 8 = 10.
    /// </summary>
    [Flags]
    public enum FileStreamAttributes
    {
        None = 0,
        ModifiedWhenRead = 1,
        ContainsSecurity = 2,
        ContainsProperties = 4,
        Sparse = 8,
    }
}
