/*
 * Implements the inrange instruction. The left argument's value is tested against a Range from the
 * right argument: strictly inside for InRange, and at or beyond either bound for OutRange. When
 * the test holds, the chained Next step runs synchronously. A missing numeric value or a non-Range
 * right value leaves the condition false for both operators.
 */
using Skipper.Core.Helper;
using Skipper.Core.Models;
using System.Diagnostics.Metrics;

namespace Skipper.Core.Runtime;

public class InRangeExecution : Execution
{


    public enum OperatorTypes
    {

        InRange, OutRange
    }

    public Argument LeftArgument { get; set; }
    public Argument RightArgument { get; set; }
    public OperatorTypes Operator { get; set; }

    public override void Run(RuntimeContext context)
    {

        object? left = LeftArgument.GetValue(context);
        object? right = RightArgument.GetValue(context);
        bool condition = false;
        switch (this.Operator)
        {
            case OperatorTypes.InRange:
                // Bounds are exclusive: with range [1;3], 2.5 is in range but 3 is not.
                var value = left.GetDouble();
                if (right is Range range)
                    if (value is not null && value < range.Maximum && value > range.Minimum)
                    {
                        condition = true;
                    }
                break;
            case OperatorTypes.OutRange:
                var value2 = left.GetDouble();
                if (right is Range range2)
                    if (value2 is not null )
                    {
                        // Bounds are inclusive here, so a value equal to a bound counts as out of
                        // range; 3 with [1;3] passes.
                        if (value2 >= range2.Maximum || value2 <= range2.Minimum)
                        {
                            condition = true;
                        }
                    }
                break;

        }

        if (condition)
        {
           Next?.Run(context);
        }
    }

    /// <summary>
    /// Unknown operator names throw ArgumentException with the argument's text.
    /// </summary>
    private static OperatorTypes GetOperator(Argument argument)
    {
        if (argument is Keyword k && Enum.TryParse<OperatorTypes>(k.Name, true, out OperatorTypes opt))
        {
            return opt;
        }
        throw new ArgumentException(argument.ToString());
    }
    /// <summary>
    /// Uses the same layout as if: argument 0 is the value, 1 the operator keyword and 2 the range.
    /// The operator must parse as InRange or OutRange, ignoring case.
    /// </summary>
    public static InRangeExecution? FromInstruction(Instruction instruction, Func<Instruction, Execution> factory)
    {
         return new InRangeExecution()
         {
             LeftArgument = instruction.Arguments[0],
             Operator = GetOperator(instruction.Arguments[1]),
             RightArgument = instruction.Arguments[2],
             Next = instruction.Next is not null ? factory(instruction.Next) : null
         };
    }
    public static InstructionDescriptor GetDescriptor()
    {
        return new InstructionDescriptor()
        {
            Name = "inrange",
            Icon = "fa-solid fa-question",
            Kind = InstructionKind.FlowControl,
            Category = "Control Flow",
            Description = "Executes the next instruction if input value is in range.",
            ArgumentsDescription = "Checks if {0} is {1} {2}.",
            Arguments = [
                new BindingArgumentDescriptor(){ Name="left", Description="Signal K binding."},
                new KeywordArgumentDescriptor() {Name="operator", Description="The operator to use for comparison.",
                                Options=System.Enum.GetValues<OperatorTypes>().Select(o=>o.ToString()).ToArray()
                },
                new RangeArgumentDescriptor(){ Name="range", Description="Range to match."},
            ]
        };
    }


}
