/*
 * An Exception subtype that carries only the message it is given.
 */
using System;

namespace GST.Core.Security.Exceptions
{
    public class ClientNotExistException : Exception
    {
        public ClientNotExistException(string message) : base(message)
        {
        }
    }
}
