/*
 * An exception carrying a message plus a Preparing flag, fixed at construction.
 */
using System;

namespace MftService;

public class SearchDeadlineExceededException : Exception
{
    public bool Preparing { get; }
    public SearchDeadlineExceededException(bool preparing, string message) : base(message)
    {
        Preparing = preparing;
    }
}
