/*
 * Defines a sealed exception type that carries only a message.
 */
using System;

namespace Talrivo.Desktop.Printing
{
    public sealed class PrintFailure : Exception
    {
        public PrintFailure(string message) : base(message) { }
    }
}
