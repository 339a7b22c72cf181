/*
 * Exception subclass that only passes its message to the base Exception.
 */
using System;

namespace Talmerel.Exceptions;

public class HashMismatchException : Exception
{
    public HashMismatchException(string message)
        : base(message)
    {
    }
}
