/*
 * An exception for failed registration, carrying only its message.
 */
using System;

namespace CentralController.Models.CustomExceptionModel
{
    public class RegisterException : Exception
    {
        public RegisterException(string message) : base(message) { }
    }
}
