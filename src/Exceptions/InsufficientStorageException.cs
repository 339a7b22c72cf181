/*
 * Sealed IOException subclass that only carries a message, so any handler catching IOException
 * also catches it.
 */
using System.IO;

namespace Talmerel.Exceptions;

public sealed class InsufficientStorageException : IOException
{
    public InsufficientStorageException(string message) : base(message)
    {
    }
}
