/*
 * Holds a parsed instruction (name, positional arguments and chained Next) and the descriptor used
 * to show and edit it. A descriptor acts as a template. CreateFromInstruction and
 * CreateNewInstruction copy its metadata and ask each argument descriptor to Create a filled or
 * empty copy. GetCollapsedDescription formats ArgumentsDescription with the arguments' ToString
 * text.
 */
namespace Skipper.Core.Runtime;

public class Instruction
{
    public string Name { get; set; }
    public Argument[] Arguments { get; set; }

    public Argument? GetArgument(int index)
    {
        // An index out of range yields null, which Create in the color, icon, value and action
        // descriptors turns into an empty value.
        return index >= 0 && index < Arguments.Length ? Arguments[index] : null;
    }

    public Instruction? Next { get; set; }
}

public class InstructionDescriptor
{
    public string Name { get; set; }
    public string Description { get; set; }
    public string Category { get; set; }
    public string Icon { get; set; }
    public InstructionKind Kind { get; set; }
    /// <summary>
    /// Only flow-control and UI-action instructions take a Next chain.
    /// </summary>
    public bool AllowNext => Kind == InstructionKind.FlowControl || Kind==InstructionKind.UIAction;
    public string ArgumentsDescription { get; set; } = "";
    public ArgumentDescriptor[] Arguments { get; set; } = Array.Empty<ArgumentDescriptor>();





    internal InstructionDescriptor CreateFromInstruction(Instruction instruction)
    {

        return new InstructionDescriptor()
        {
            Name = this.Name,
            Description = this.Description,
            Category = this.Category,
            Icon = this.Icon,
            Kind = Kind,
            ArgumentsDescription = this.ArgumentsDescription,
            Arguments = this.Arguments.Index().Select(a =>
            {
                var argument = instruction.GetArgument(a.Index);
                return a.Item.Create(argument);
            }).ToArray()
        };
    }

    internal InstructionDescriptor CreateNewInstruction()
    {
        return new InstructionDescriptor()
        {
            Name = this.Name,
            Description = this.Description,
            Category = this.Category,
            Icon = this.Icon,
            Kind = Kind,
            ArgumentsDescription = this.ArgumentsDescription,
            Arguments = this.Arguments.Index().Select(a =>
            {
                return a.Item.Create(null);
            }).ToArray()
        };
    }

    internal string GetCollapsedDescription()
    {
        try
        {
            // Each argument's text fills {0}, {1} and so on. A format error, such as a placeholder
            // beyond the argument count, gives an empty string.
            return string.Format(this.ArgumentsDescription, this.Arguments.Select(a => a.ToString()).ToArray());
        }
        catch
        {
            return "";
        }
    }
}
