/*
 * Describes an argument slot that can hold one of several value kinds. Argument holds the concrete
 * inner descriptor, and IsArgumentSelected says one has been chosen. UpdateArgument swaps in an
 * empty descriptor of the picked kind. Create wraps a parsed Text, Number, Range, Color or Icon in
 * a matching inner descriptor. ToString forwards to the inner descriptor, so the value is written
 * out in its own form.
 */
namespace Skipper.Core.Runtime;

public sealed class ValueArgumentDescriptor:ArgumentDescriptor
{
    public ValueArgumentDescriptor()
    {
        this.ArgumentType = ArgumentType.Value;
    }
    
    private ArgumentDescriptor? _Argument;

    public ArgumentDescriptor? Argument
    {
        get => _Argument;
        set
        {
            _Argument = value;
            OnPropertyChanged(nameof(Argument));
        }
    }

    private bool _IsArgumentSelected;


    public bool IsArgumentSelected
    {
        get => _IsArgumentSelected;
        set
        {
            _IsArgumentSelected = value;
            OnPropertyChanged(nameof(IsArgumentSelected));
        }
    }



    /// <summary>
    /// Only Text, Number, Color and Icon can be picked here; any other kind throws
    /// ArgumentException. Both property setters raise change notifications.
    /// </summary>
    public void UpdateArgument(ArgumentType argumentType)
    {
        ArgumentDescriptor argument = argumentType switch
        {
            ArgumentType.Text => new TextArgumentDescriptor() { Name = this.Name, Description = this.Description, Text = string.Empty },
            ArgumentType.Number=> new NumberArgumentDescriptor() { Name = this.Name, Description = this.Description, Value = null },
            ArgumentType.Color=> new ColorArgumentDescriptor() { Name = this.Name, Description = this.Description, ColorHex  = string.Empty },
            ArgumentType.Icon=> new IconArgumentDescriptor() { Name = this.Name, Description = this.Description, IconPath =  string.Empty },
            _=>throw new ArgumentException(argumentType.ToString())
        };

        this.Argument = argument;
        this.IsArgumentSelected = true;
    }

    public override ArgumentDescriptor Create(Argument? argument)
    {
        // A null argument gives an empty slot with nothing selected, whose ToString returns null.
        if (argument is not null)
        {
            var value = new ValueArgumentDescriptor() { Name = this.Name, Description = this.Description, IsArgumentSelected = true };
            // Bindings, keywords and any other argument kind throw with the argument's type name.
            value.Argument = argument switch
            {
                Text t => new TextArgumentDescriptor() { Name = this.Name, Description = this.Description, Text = t.Value },
                Number n => new NumberArgumentDescriptor() { Name = this.Name, Description = this.Description, Value =n.Value},
                Range r=> new RangeArgumentDescriptor() { Name = this.Name, Description = this.Description , Minimum = r.Minimum, Maximum = r.Maximum },
                Color c=> new ColorArgumentDescriptor() { Name = this.Name, Description = this.Description, ColorHex  =c.HexColor },
                Icon i=> new IconArgumentDescriptor() { Name = this.Name, Description = this.Description, IconPath =  i.Value },
                _=>throw new ArgumentException(argument.GetType().Name)
            };
            return value;
        }
        return new ValueArgumentDescriptor() { Name = this.Name, Description = this.Description };
    }

    public override string? ToString()
    {
        // Returns null while no inner descriptor is set; string.Format in GetCollapsedDescription
        // renders that as empty text.
        return Argument?.ToString();
    }
}
