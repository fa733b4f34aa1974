namespace Skipper.Core.Runtime;

public partial class InstructionsReader
{
    /// <summary>
    /// The 1-based line of the character at index.
    /// </summary>
    private static int CountLinesFromStart(Span<char> instructions, int index)
    {
        return instructions[..Math.Min(index, instructions.Length)].Count('\n') + 1;
    }
}
