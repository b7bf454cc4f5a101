namespace QualaLix.Model
{
    /// <summary>
    /// Enumerated values of string formats
    /// </summary>
    public enum StringFormat
    {
        // Set with attributes for string conversion
        [StringValue("E3")]
        Scientific,
        [StringValue("N3")]
        Decimal,
        /// <summary>
        /// Engineering uses the same format string, E3, as Scientific, so a lookup by string value
        /// cannot tell the two apart.
        /// </summary>
        [StringValue("E3")]
        Engineering
    }
}
