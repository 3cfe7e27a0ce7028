/*
 * Exception carrying only a message, for something not found.
 */
using System;

namespace SolsaVan.Exceptions
{
    public class NotFoundException : Exception
    {
        public NotFoundException(string message) : base(message)
        {
        }
    }
}
