/*
 * Marks a saved activation on this PC that cannot be read, so callers can handle it apart from
 * other errors.
 */
using System;

namespace AlnoLix
{
    internal class LocalActivationException : Exception
    {
        internal LocalActivationException(string message) : base(message) { }
    }
}
