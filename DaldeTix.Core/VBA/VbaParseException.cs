/*
 * An Exception subclass that only passes its message to the base class.
 */
using System;

namespace DaldeTix.Core.VBA
{
    public class VbaParseException : Exception
    {
        public VbaParseException(string message) : base(message)
        {
        }
    }
}
