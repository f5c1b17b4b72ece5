/*
 * Exception thrown when opening or listing devices fails; it carries the native fcxErrorCode.
 */
using System;
using Tunnel.Fcx0e01.Native;

namespace Tunnel.Fcx0e01
{
    public class ApiErrorException : Exception
    {
        public ApiErrorException(fcxErrorCode errorCode)
        {
            ErrorCode = errorCode;
        }

        public fcxErrorCode ErrorCode { get; }
    }
}
