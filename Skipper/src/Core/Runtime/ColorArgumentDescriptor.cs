/*
 * Describes a color argument for editing. Create clones the template with the parsed Color's hex
 * string, or an empty one when there is no argument. ToString returns the hex unquoted; the reader
 * keeps the leading '#' in HexColor, so the text reads back through its '#' branch.
 */
namespace Skipper.Core.Runtime;

public sealed class ColorArgumentDescriptor : ArgumentDescriptor
{
    private string? _ColorHex;

    public ColorArgumentDescriptor()
    {
        this.ArgumentType = ArgumentType.Text;
    }

    public string? ColorHex
    {
        get => _ColorHex;
        set
        {
            _ColorHex = value;
            OnPropertyChanged(nameof(ColorHex));
        }
    }

    public override ArgumentDescriptor Create(Argument? argument)
    {
        if (argument is Color color)
        {
            return new ColorArgumentDescriptor
            {
                Name = this.Name,
                ColorHex =color.HexColor,
                Description = this.Description
            };
        }

        if (argument is null)
        {
            return new ColorArgumentDescriptor
            {
                Name = this.Name,
                ColorHex =string.Empty,
                Description = this.Description
            };
        }

        // Any other argument kind is rejected, with its type name as the message.
        throw new ArgumentException(argument.GetType().Name);
    }

    public override string? ToString()
        => _ColorHex;
}
