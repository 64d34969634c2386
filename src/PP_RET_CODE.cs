/*
 * Defines the integer result codes of the license-protection calls. 0 means failure, 1 means
 * success, and 2 through 70 name specific failure causes. Callers compare a returned int against
 * these names. The codes fall into groups: file access, passwords, memory, license slots and
 * expiry, registry, hardware box, and network.
 */
namespace NoahWebIntegration
{
    /// <summary>
    /// Holds only const ints, and const values are copied into each call site when it compiles.
    /// Renumbering an entry changes what every existing comparison against that name matches.
    /// </summary>
    internal class PP_RET_CODE
    {
        /// <summary>
        /// Failure is 0 but every specific error is 2 or higher. A caller that treats any nonzero
        /// result as success would accept all the ERR_ codes, so test for equality with PP_SUCCESS.
        /// </summary>
        public const int PP_FAILURE = 0;
        public const int PP_SUCCESS = 1;
        public const int ERR_INVALID_ATTRIBUTES = 2;
        public const int ERR_CANNOT_CHANGE_ATTRIBS = 3;
        public const int ERR_HFILE_ERROR = 4;
        public const int ERR_CANNOT_WRITE_FILE = 5;
        public const int ERR_CANNOT_CLOSE_FILE = 6;
        public const int ERR_CANNOT_OPEN_FILE = 7;
        public const int ERR_CANNOT_READ_FILE = 8;
        public const int ERR_CANNOT_CREATE_FILE = 9;
        public const int ERR_CANNOT_DELETE_FILE = 10;
        public const int ERR_FILE_WAS_CREATED = 11;
        public const int ERR_INVALID_PASSWORD = 12;
        public const int ERR_WRONG_PASSWORD = 13;
        public const int ERR_INCORRECT_PARAMETERS = 14;
        public const int ERR_FILE_MISSING = 15;
        public const int ERR_MEMORY_ALLOCATION = 16;
        public const int ERR_MEMORY_FREE = 17;
        /// <summary>
        /// Both names share the value 18, so a returned 18 cannot say which condition occurred. A
        /// switch listing both as case labels will not compile because the label is duplicated.
        /// </summary>
        public const int ERR_INVALID_LFHANDLE = 18, ERR_MEMORY_LOCK = 18;
        public const int ERR_SLOT_NUM_INVALID = 19;
        public const int ERR_SLOT_EMPTY = 20;
        public const int ERR_SLOTS_FULL = 21;
        public const int ERR_SLOT_ALREADY_ASSIGNED = 22;
        public const int ERR_NET_LIC_FULL = 23;
        public const int ERR_COMPNO_NOT_FOUND = 24;
        public const int ERR_VAR_NO_INVALID = 25;
        public const int ERR_SOFT_EXPIRATION = 26;
        public const int ERR_EXPTYPE_INVALID = 27;
        public const int ERR_EXP_DATE_EMPTY = 28;
        public const int ERR_STRING_TOO_LONG = 29;
        public const int ERR_CURRENT_DATE_OLDER = 30;
        public const int ERR_CANNOT_LOCK_FILE = 31;
        public const int ERR_WRONG_LF_VERSION = 32;
        public const int ERR_CORRUPT_LICENSE_FILE = 33;
        public const int ERR_SEM_FILE_LOCKED = 34;
        public const int ERR_CORRUPT_CONTROL_FILE = 35;
        public const int ERR_WRONG_CF_SERIAL_NUM = 36;
        public const int ERR_LF_LOCKED = 37;
        public const int ERR_LF_CHECKSUM_INVALID = 38;
        public const int ERR_NOT_APPLICABLE = 39;
        public const int ERR_NOT_IMPLEMENTED_YET = 40;
        public const int ERR_FILE_EXISTS = 41;
        public const int ERR_REGISTRY_OPEN = 42;
        public const int ERR_REGISTRY_QUERY = 43;
        public const int ERR_REGISTRY_CLOSE = 44;
        public const int ERR_REGISTRY_READ = 45;
        public const int ERR_REGISTRY_SET = 46;
        public const int ERR_CBOX_NOT_PRESENT = 47;
        public const int ERR_CBOX_WRONG_TYPE = 48;
        public const int ERR_CBOX_READ_RAM1_ERROR = 49;
        public const int ERR_CBOX_READ_RAM2_ERROR = 50;
        public const int ERR_CBOX_WRITE_RAM1_ERROR = 51;
        public const int ERR_CBOX_WRITE_RAM2_ERROR = 52;
        public const int ERR_CBOX_ID1_ERROR = 53;
        public const int ERR_CBOX_ID2_ERROR = 54;
        public const int ERR_CBOX_ID3_ERROR = 55;
        public const int ERR_VAR_NOT_AVAILABLE = 56;
        public const int ERR_DEMO_HAS_EXPIRED = 57;
        /// <summary>
        /// The Winsock errors run from 58 to 63, but the proxy-resolution error is 67. A range
        /// check such as 58 to 63 for network failures would miss it.
        /// </summary>
        public const int ERR_WINSOCK_STARTUP_ERROR = 58;
        public const int ERR_WINSOCK_CANNOT_RESOLVE_HOST = 59;
        public const int ERR_WINSOCK_CANNOT_CREATE_SOCKET = 60;
        public const int ERR_WINSOCK_CANNOT_CONNECT_TO_SERVER = 61;
        public const int ERR_WINSOCK_CANNOT_SEND_DATA = 62;
        public const int ERR_WINSOCK_CANNOT_READ_DATA = 63;
        public const int ERR_NO_MORE_SOFTWARE_KEYS_AVAILABLE = 64;
        public const int ERR_INVALID_SERVER_RESPONSE = 65;
        public const int ERR_CANNOT_ALLOCATE_MEMORY = 66;
        public const int ERR_WINSOCK_CANNOT_RESOLVE_PROXY = 67;
        public const int ERR_ALIAS_FILE_DOES_NOT_MATCH = 68;
        public const int ERR_INVALID_CODE_ENTERED = 69;
        /// <summary>
        /// 70 is the highest code named here. Any larger result matches no constant and needs its
        /// own handling.
        /// </summary>
        public const int ERR_INVALID_REGKEY2_ENTERED = 70;
    }  // Class PP_RET_CODE
}  // Namespace NoahWebIntegration
