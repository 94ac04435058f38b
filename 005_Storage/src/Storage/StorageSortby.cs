namespace Storage
{
    /// <summary>
    /// Sort orders for storage lists
    /// </summary>
    public enum StorageSortby
    {
        /// <summary>
        /// Declared in namespace Storage, not TELTANEX.VALRIBEX.Storage, so users need their own
        /// using for it.
        /// </summary>
        ByAddress = 0,
        ByName = 1,
        ByType = 2,
        ByBrand = 3
    }
}
