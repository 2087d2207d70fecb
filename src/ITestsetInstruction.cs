using System;
using System.Collections.Generic;

namespace TestsetManagement.Core
{
    /// <summary>
    /// One instruction of a testset component. Execute throws TestsetInstructionException when the
    /// instruction fails.
    /// </summary>
    public interface ITestsetInstruction
    {
        string Name { get; }

        void Execute(Dictionary<string, string> keywords);
    }
}
