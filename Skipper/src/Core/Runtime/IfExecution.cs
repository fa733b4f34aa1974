/*
 * Implements the if instruction. FromInstruction reads a left value, an operator keyword and a
 * right value from three positional arguments. RunAsync resolves both values, compares them, and
 * when the test holds runs the chained Next step, awaiting it if it is async. Only that one Next
 * step is run from here; later links run only if it runs its own Next.
 */
using Skipper.Core.Helper;
using Skipper.Core.Models;

namespace Skipper.Core.Runtime;

public class IfExecution : AsyncExecution
{


    public enum OperatorTypes
    {
        
        Equals, NotEquals,LessThan,GreaterThan
    }

    public Argument LeftArgument { get; set; }
    public Argument RightArgument { get; set; }
    public OperatorTypes Operator { get; set; }
    /// <summary>
    /// Matches the keyword name to the enum case-insensitively, so notequals gives NotEquals. A
    /// non-keyword argument or an unknown name throws with the argument's text.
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
    /// Expects at least three arguments; with fewer, the array index throws
    /// IndexOutOfRangeException.
    /// </summary>
    public static IfExecution? FromInstruction(Instruction instruction, Func<Instruction, Execution> factory)
    {
         return new IfExecution()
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
            Name = "if",
            Icon = "fa-solid fa-question",
            Kind = InstructionKind.FlowControl,
            Category = "Control Flow",
            Description = "Executes the next instruction if the condition is true.",
            ArgumentsDescription = "{0} {1} {2}",
            Arguments = [
                new BindingArgumentDescriptor(){ Name="left", Description="Signal K binding."},
                new KeywordArgumentDescriptor() {Name="operator", Description="The operator to use for comparison.", 
                                Options=System.Enum.GetValues<OperatorTypes>().Select(o=>o.ToString()).ToArray()
                },
                new ValueArgumentDescriptor(){ Name="right", Description="Value for comparison."},
            ]
        };
    }

     public override async Task RunAsync(RuntimeContext context, CancellationToken? cancellationToken = null)
    {

        object? left = LeftArgument.GetValue(context);
        object? right = RightArgument.GetValue(context);
        bool condition = false;
        switch (this.Operator)
        {
            case OperatorTypes.Equals:
                // object.Equals compares boxed numbers by value only within one type: a boxed
                // double 5 does not equal a boxed int 5.
                condition = object.Equals(left, right);
                break;
            case OperatorTypes.NotEquals:
                condition = !object.Equals(left, right);
                break;
            case OperatorTypes.LessThan:
                // GetDouble yields a nullable double, and a lifted comparison with null on either
                // side is false, so the condition then stays false.
                condition = left.GetDouble() < right.GetDouble();
                break;
            case OperatorTypes.GreaterThan:
                condition = left.GetDouble() > right.GetDouble();
                break;
        }

        if (condition)
        {
            if (Next is AsyncExecution asyncNext)
            {
                await asyncNext.RunAsync(context, cancellationToken);
            }
            else
            {
                Next?.Run(context);
            }
            
        }
    }
}
