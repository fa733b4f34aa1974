/*
 * Instruction categories; Normal is value 0, so it is the enum's default.
 */
namespace Skipper.Core.Runtime
{
    public enum InstructionKind
    {
        Normal,
        FlowControl,
        UIAction,
        Action
    }
}
