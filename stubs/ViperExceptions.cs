// Stand-in for the Viper host's ViperExceptions assembly: the exception the
// driver throws and the error codes it uses, nothing more.
using System;

namespace ViperExceptions
{
    public enum ErrorCodes
    {
        ContinuityPinNotFound = 1,
        ContinuityCheckFail,
        InvalidPackageOrDevice,
        SocketDriver,
        Uart2EFail,
        algo_uart_prog_fail,
        algo_uart_read_fail,
        algo_uart_receive_fail
    }

    [Serializable]
    public class ViperException : Exception
    {
        public ErrorCodes ErrorCode { get; }

        public ViperException(ErrorCodes errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }
    }
}
