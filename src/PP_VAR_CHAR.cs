namespace NoahWebIntegration
{
    /// <summary>
    /// Enum PP_VAR_CHAR
    /// </summary>
    public enum PP_VAR_CHAR
    {
        /// <summary>
        /// The var company
        /// </summary>
        VAR_COMPANY = 1,
        /// <summary>
        /// The var name
        /// </summary>
        VAR_NAME,
        /// <summary>
        /// The var address1
        /// </summary>
        VAR_ADDRESS1,
        /// <summary>
        /// The var address2
        /// </summary>
        VAR_ADDRESS2,
        /// <summary>
        /// The var address3
        /// </summary>
        VAR_ADDRESS3,
        /// <summary>
        /// The var phone1
        /// </summary>
        VAR_PHONE1,
        /// <summary>
        /// The var phone2
        /// </summary>
        VAR_PHONE2,
        /// <summary>
        /// The var serial text
        /// </summary>
        VAR_SERIAL_TEXT,
        /// <summary>
        /// The var expire type
        /// </summary>
        VAR_EXPIRE_TYPE,
        /// <summary>
        /// The var ude f_ char_1
        /// </summary>
        VAR_UDEF_CHAR_1,
        /// <summary>
        /// The var ude f_ char_2
        /// </summary>
        VAR_UDEF_CHAR_2,
        /// <summary>
        /// The var ude f_ char_3
        /// </summary>
        VAR_UDEF_CHAR_3,
        /// <summary>
        /// The var ude f_ char_4
        /// </summary>
        VAR_UDEF_CHAR_4,
        /// <summary>
        /// The var ude f_ char_5
        /// </summary>
        VAR_UDEF_CHAR_5,
        /// <summary>
        /// The var ude f_ char_6
        /// </summary>
        VAR_UDEF_CHAR_6,
        /// <summary>
        /// The var ude f_ char_7
        /// </summary>
        VAR_UDEF_CHAR_7,
        /// <summary>
        /// The var ude f_ char_8
        /// </summary>
        VAR_UDEF_CHAR_8,
        /// <summary>
        /// The var ude f_ char_9
        /// </summary>
        VAR_UDEF_CHAR_9,
        /// <summary>
        /// The var ude f_ char_10
        /// </summary>
        VAR_UDEF_CHAR_10,
        /// <summary>
        /// The var e z trial comp no drive
        /// </summary>
        VAR_EZTRIAL_COMPNO_DRIVE,
        /// <summary>
        /// The var e z trial sysdi r_ filename
        /// </summary>
        VAR_EZTRIAL_SYSDIR_FILENAME,
        /// <summary>
        /// The var e z t rig_ comp no drive
        /// </summary>
        VAR_EZTRIG_COMPNO_DRIVE,
        /// <summary>
        /// The var e z trial reg alias1
        /// </summary>
        VAR_EZTRIAL_REG_ALIAS1,
        /// <summary>
        /// The var e z trial reg alias2
        /// </summary>
        VAR_EZTRIAL_REG_ALIAS2,
        /// <summary>
        /// The var e z trigger DLG_ labels
        /// </summary>
        VAR_EZTRIG_DLG_LABELS,
        /// <summary>
        /// The var autocl proxy address
        /// </summary>
        VAR_AUTOCL_PROXY_ADDR,
        /// <summary>
        /// The var autocl UR l_ visit
        /// </summary>
        VAR_AUTOCL_URL_VISIT,
        /// <summary>
        /// The var autocl UR l_ buy now
        /// </summary>
        VAR_AUTOCL_URL_BUYNOW,
        /// <summary>
        /// The var autocl UR l_ unlock
        /// </summary>
        VAR_AUTOCL_URL_UNLOCK,
        /// <summary>
        /// The var autocl UR l_ register
        /// </summary>
        VAR_AUTOCL_URL_REGISTER,
        /// <summary>
        /// The var e z trial comp no file
        /// </summary>
        VAR_EZTRIAL_COMPNO_FILE,
        /// <summary>
        /// The var e z t rig_ comp no file
        /// </summary>
        VAR_EZTRIG_COMPNO_FILE,
        /// <summary>
        /// The var license password
        /// </summary>
        VAR_LICENSEPW
    } // Enum PP_VAR_CHAR
} // Namespace NoahWebIntegration
