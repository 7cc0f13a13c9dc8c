/*
 * Exception that carries only a message and adds no members of its own.
 */
using System;

namespace Elmerio.Common
{
    public class ElmerioValidationException : Exception
    {
        public ElmerioValidationException(string message) : base(message)
        {
        }
    }
}
