/*
 * Describes an icon argument. Create clones the template with the path from an Icon argument, or
 * an empty path when there is none. ToString writes the '$Icon path' literal that the reader turns
 * back into an Icon.
 */
namespace Skipper.Core.Runtime;

public sealed class IconArgumentDescriptor : ArgumentDescriptor
{
    private string? _IconPath;

    public IconArgumentDescriptor()
    {
        this.ArgumentType = ArgumentType.Icon;
    }

    public string? IconPath
    {
        get => _IconPath;
        set
        {
            _IconPath = value;
            OnPropertyChanged(nameof(IconPath));
        }
    }

    public override ArgumentDescriptor Create(Argument? argument)
    {
        if (argument is Icon icon)
        {
            return new IconArgumentDescriptor
            {
                Name = this.Name,
                Description = this.Description,
                IconPath = icon.Value
            };
        }

        if (argument is null)
        {
            return new IconArgumentDescriptor
            {
                Name = this.Name,
                Description = this.Description,
                IconPath = string.Empty
            };
        }

        throw new ArgumentException(argument.GetType().Name);
    }

    /// <summary>
    /// Quotes inside the path are doubled. On reading, the reader strips the "$Icon " prefix, its
    /// one space included.
    /// </summary>
    public override string? ToString()
        => $"'$Icon {_IconPath!.Replace("'", "''")}'";
}
