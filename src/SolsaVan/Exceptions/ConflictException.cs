/*
 * Exception carrying only a message, for a conflict.
 */
using System;

namespace SolsaVan.Exceptions
{
    public class ConflictException : Exception
    {
        public ConflictException(string message) : base(message)
        {
        }
    }
}
