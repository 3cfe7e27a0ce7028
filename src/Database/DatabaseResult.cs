/*
 * Wraps a database call's outcome: Success sets Ok and Value, Failure clears Ok and keeps the
 * message, and private setters leave each result fixed once created.
 */
using System;

namespace PriraTor.AuthorityServer.Database
{
    public class DbResult<T>
    {
        public Boolean Ok { get; private set; }

        public T Value { get; private set; }

        public String ErrorMessage { get; private set; }

        public static DbResult<T> Success(
            T value)
        {
            return new DbResult<T>
            {
                Ok = true,
                Value = value
            };
        }

        /// <summary>
        /// Value stays default(T) here, so callers should check Ok before reading it.
        /// </summary>
        public static DbResult<T> Failure(
            String error_message)
        {
            return new DbResult<T>
            {
                Ok = false,
                ErrorMessage = error_message
            };
        }
    }
}
