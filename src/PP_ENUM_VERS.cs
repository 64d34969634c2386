namespace NoahWebIntegration
{
    /// <summary>
    /// Enum PP_ENUM_VERS
    /// </summary>
    public enum PP_ENUM_VERS
    {
        /// <summary>
        /// Lime protect version.
        /// </summary>
        VAR_PRODUCT = 11,
        /// <summary>
        /// Lime protect version.
        /// </summary>
        VAR_DISTRIBUTOR = 12,
        /// <summary>
        /// Lime protect version.
        /// </summary>
        VAR_USER_DEF_1 = 10,
        /// <summary>
        /// Noah data variable software key (BAAUXXXXXXXXXXXX)
        /// </summary>
        VAR_USER_DEF_2 = 0x9,
        /// <summary>
        /// WCF transmit /  receive software key (BAAURXXXXXXXXXXXX)
        /// </summary>
        VAR_USER_DEF_3 = 0xA,
        /// <summary>
        /// WSI transmit software key (BAAUWXXXXXXXXXXXX)
        /// </summary>
        VAR_USER_DEF_4 = 0x5
    } // Enum PP_ENUM_VERS
} // Namespace NoahWebIntegration
