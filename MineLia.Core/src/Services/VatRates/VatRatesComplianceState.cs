namespace MineLia.Services.VatRates
{
    /// <summary>
    /// Compliance state of the VAT rates configured on the device.
    /// </summary>
    public enum VatRatesComplianceState
    {
        /// <summary>
        /// Initial state until the configured rates have been checked.
        /// </summary>
        Unknown,
        Configured,
        Misconfigured
    }
}
