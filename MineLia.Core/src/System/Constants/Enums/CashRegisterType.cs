namespace MineLia.System.Constants.Enums
{
    /// <summary>
    /// Types of cash registers supported.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This enumeration defines the supported fiscal cash register types.
    /// </para>
    /// </remarks>
    public enum CashRegisterType
    {
        /// <summary>
        /// Order fixes the underlying integer values; append new types at the end if values are
        /// persisted.
        /// </summary>
        Datecs,
        Daisy,
        Tremol
    }
}
