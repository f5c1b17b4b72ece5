/*
 * Native result codes: only NONE means success, and Send handles BUSY separately.
 */
namespace Tunnel.Fcx0e01.Native
{
    public enum fcxErrorCode
    {
        NONE = 0,
        BUSY = 1,
        INVALID_PARAMETER = 2,
        FUNCTION_NOT_IMPLEMENTED = 3,
        CONNECTION_ALREADY_OPEN = 4,
        UNKOWN_ID = 5,
        INTERNAL_ERROR = 6
    }
}
