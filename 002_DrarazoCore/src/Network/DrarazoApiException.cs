/*
 * Wraps a server business error as an exception whose properties (error code, status code and
 * optional retry delay) are read-only from outside the class.
 */
using System;

namespace Drarazo.Core.Network
{
    /// <summary>
    /// 服务端返回的业务错误。
    /// </summary>
    public class DrarazoApiException : Exception
    {
        public string ErrorCode { get; private set; }
        public int StatusCode { get; private set; }
        public int? RetryAfterSeconds { get; private set; }

        /// <summary>
        /// Builds the message from code and text, e.g. code "E1" and message "x" give Message "[E1]
        /// x"; status defaults to 400.
        /// </summary>
        public DrarazoApiException(string errorCode, string message, int statusCode = 400, int? retryAfterSeconds = null) 
            : base($"[{errorCode}] {message}")
        {
            ErrorCode = errorCode;
            StatusCode = statusCode;
            RetryAfterSeconds = retryAfterSeconds;
        }
    }
}
