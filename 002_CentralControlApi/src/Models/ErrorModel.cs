/*
 * An error reply made of a code and a message, plus two exceptions, for unauthorised and for
 * forbidden requests, that carry nothing but their message text.
 */
using System;

namespace CentralControlApi.Models
{
    public class ErrorModel
    {
        public ErrorModel(string code, string message)
        {
            Code = code;
            Message = message;
        }

        public string Code { get; set; }
        public string Message { get; set; }
    }

    namespace ExceptionModel
    {
        /// <summary>
        /// Only the message is kept; no status code or inner exception goes with it.
        /// </summary>
        public class NoAuthorizeException : Exception
        {
            public NoAuthorizeException(string message) : base(message) { }
        }

        public class ForbiddenException : Exception
        {
            public ForbiddenException(string message) : base(message) { }
        }
    }
}
