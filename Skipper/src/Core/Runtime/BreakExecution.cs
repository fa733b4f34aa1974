/*
 * Provides the break instruction, which takes no arguments. Its step sets the runtime context's
 * stop flag, so the run loops in ExecutionContext stop before the next root step.
 */
using Skipper.Core.Helper;
using System.Diagnostics.Metrics;

namespace Skipper.Core.Runtime;

public class BreakExecution: Execution
{

    public override void Run(RuntimeContext context)
    {
        context.Break();
    }

    internal static InstructionDescriptor GetDescriptor()
    {
        return new InstructionDescriptor()
        {
            Name = "break",
            Icon = "fa-solid fa-eye",
            Description = "Breaks execution of next instructions.",
            Category = "Control Flow",
            ArgumentsDescription = "Break",
            Arguments = Array.Empty<ArgumentDescriptor>()
        };
    }
    /// <summary>
    /// Ignores the instruction and the context, so each call yields a fresh step.
    /// </summary>
    public static Execution? FromInstruction(Instruction instruction, ExecutionContext context)
    {
         return new BreakExecution();
    }
}
