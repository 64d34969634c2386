namespace NoahWebIntegration
{
    /// <summary>
    /// Enum PP_VAR_NUM
    /// </summary>
    public enum PP_VAR_NUM
    {
        /// <summary>
        /// The var serial number
        /// </summary>
        VAR_SERIAL_NUM = 1,
        /// <summary>
        /// The var exp count
        /// </summary>
        VAR_EXP_COUNT,
        /// <summary>
        /// The var exp limit
        /// </summary>
        VAR_EXP_LIMIT,
        /// <summary>
        /// The var lan count
        /// </summary>
        VAR_LAN_COUNT,
        /// <summary>
        /// The var lan limit
        /// </summary>
        VAR_LAN_LIMIT,
        /// <summary>
        /// The var install count
        /// </summary>
        VAR_INSTALL_COUNT,
        /// <summary>
        /// The var install limit
        /// </summary>
        VAR_INSTALL_LIMIT,
        /// <summary>
        /// The var authorized comps
        /// </summary>
        VAR_AUTHORIZED_COMPS,
        /// <summary>
        /// The var ude f_ number _1
        /// </summary>
        VAR_UDEF_NUM_1,
        /// <summary>
        /// The var ude f_ number _2
        /// </summary>
        VAR_UDEF_NUM_2,
        /// <summary>
        /// The var ude f_ number _3
        /// </summary>
        VAR_UDEF_NUM_3,
        /// <summary>
        /// The var ude f_ number _4
        /// </summary>
        VAR_UDEF_NUM_4,
        /// <summary>
        /// The var ude f_ number _5
        /// </summary>
        VAR_UDEF_NUM_5,
        /// <summary>
        /// The var lf checksum
        /// </summary>
        VAR_LF_CHECKSUM,
        /// <summary>
        /// The var e z trial soft binding
        /// </summary>
        VAR_EZTRIAL_SOFT_BINDING,
        /// <summary>
        /// The var e z trial hard binding
        /// </summary>
        VAR_EZTRIAL_HARD_BINDING,
        /// <summary>
        /// The var e z trial comp no threshold
        /// </summary>
        VAR_EZTRIAL_COMPNO_THRESHOLD,
        /// <summary>
        /// The var e z trial convert copies
        /// </summary>
        VAR_EZTRIAL_CONVERT_COPIES,
        /// <summary>
        /// The var e z trial update last time
        /// </summary>
        VAR_EZTRIAL_UPDATE_LAST_TIME,
        /// <summary>
        /// The var e z trial comp no algorithms
        /// </summary>
        VAR_EZTRIAL_COMPNO_ALGORITHMS,
        /// <summary>
        /// The var e z trial file version
        /// </summary>
        VAR_EZTRIAL_FILE_VERSION,
        /// <summary>
        /// The var e z t RIG_ flags
        /// </summary>
        VAR_EZTRIG_FLAGS,
        /// <summary>
        /// The var e z t rig_ comp no algorithms
        /// </summary>
        VAR_EZTRIG_COMPNO_ALGORITHMS,
        /// <summary>
        /// The var e z t rig_ seed
        /// </summary>
        VAR_EZTRIG_SEED,
        /// <summary>
        /// The var e z t rig_ regkey2 seed
        /// </summary>
        VAR_EZTRIG_REGKEY2SEED,
        /// <summary>
        /// The var e z trial days to run
        /// </summary>
        VAR_EZTRIAL_DAYS_TO_RUN,
        /// <summary>
        /// The var e z trial times to run
        /// </summary>
        VAR_EZTRIAL_TIMES_TO_RUN,
        /// <summary>
        /// The var license identifier
        /// </summary>
        VAR_LICENSEID,
        /// <summary>
        /// The var customer identifier
        /// </summary>
        VAR_CUSTOMERID
    } // Enum PP_VAR_NUM
} // Namespace NoahWebIntegration
