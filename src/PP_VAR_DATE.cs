namespace NoahWebIntegration
{
    /// <summary>
    /// Enum PP_VAR_DATE
    /// </summary>
    public enum PP_VAR_DATE
    {
        /// <summary>
        /// The var exp date soft
        /// </summary>
        VAR_EXP_DATE_SOFT = 1,
        /// <summary>
        /// The var exp date hard
        /// </summary>
        VAR_EXP_DATE_HARD,
        /// <summary>
        /// The var last date
        /// </summary>
        VAR_LAST_DATE,
        /// <summary>
        /// The var last time
        /// </summary>
        VAR_LAST_TIME,
        /// <summary>
        /// The var ude f_ date_1
        /// </summary>
        VAR_UDEF_DATE_1,
        /// <summary>
        /// The var ude f_ date_2
        /// </summary>
        VAR_UDEF_DATE_2,
        /// <summary>
        /// The var ude f_ date_3
        /// </summary>
        VAR_UDEF_DATE_3,
        /// <summary>
        /// The var ude f_ date_4
        /// </summary>
        VAR_UDEF_DATE_4,
        /// <summary>
        /// The var ude f_ date_5
        /// </summary>
        VAR_UDEF_DATE_5
    } // Enum PP_VAR_DATE
} // Namespace NoahWebIntegration
