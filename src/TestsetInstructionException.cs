using System;
using System.Collections.Generic;

namespace TestsetManagement.Core
{
    /// <summary>
    /// Thrown when an instruction fails. Parameters holds the instruction's values for the caller
    /// to show.
    /// </summary>
    public class TestsetInstructionException : Exception
    {
        public Dictionary<string, string> Parameters { get; private set; }

        public TestsetInstructionException(string message)
            : this(message, null)
        {
        }

        public TestsetInstructionException(string message, Exception inner)
            : base(message, inner)
        {
            Parameters = new Dictionary<string, string>();
        }
    }
}
