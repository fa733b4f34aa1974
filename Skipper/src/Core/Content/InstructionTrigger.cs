/*
 * Ways an instruction is started: manually, at startup, or by a binding.
 */
namespace Skipper.Core.Content;

public enum InstructionTrigger
{
    Manual,
    StartUp,
    Binding
}
