namespace netstd Common

enum ErrorCode
{
    SUCCESS = 0,
    NO_ERROR = 0,
    ERROR_NONE = 0,
    Success = 0,
    GENERAL_FAILURE = 1,
    ERROR_FAILED = 1,
    Failure = 1,
    UNKNOWN_ERROR = 2,
    NOT_INITIALIZED = 3,
    SERVICE_NOT_INITIALIZED = 4,
    ServiceNotInitialized = 4,
    SERVICE_INIT_FAILED = 5,
    Exception = 6,
    ERROR_PCAT_ONLY_EXCEPTION = 7,
    InvalidNVItem = 8,
    UnableToSetNV = 9
}

struct ErrorType
{
    1: required ErrorCode ErrorCode,
    2: required string ErrorString = ""
}

enum MemoryType
{
    MEMORY_EMMC,
    MEMORY_UFS,
    MEMORY_NAND
}

enum ProtocolState
{
    DISCONNECTED,
    CONNECTED
}
