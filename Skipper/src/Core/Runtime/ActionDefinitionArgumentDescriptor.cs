/*
 * Describes an action-definition argument for the instruction editor. Create copies the template's
 * Name and Description and takes the text of a Text argument, or an empty string for anything
 * else. ToString writes the value back as a quoted literal.
 */
namespace Skipper.Core.Runtime;


public class ActionDefinitionArgumentDescriptor : ArgumentDescriptor
{

    private string? _ActionDefinition;

    public ActionDefinitionArgumentDescriptor()
    {
        this.ArgumentType = ArgumentType.ActionDefinition;
    }

    public string? ActionDefinition
    {
        get => _ActionDefinition;
        set
        {
            _ActionDefinition = value;
            OnPropertyChanged(nameof(ActionDefinition));
        }
    }

    public override ArgumentDescriptor Create(Argument? argument)
    {

        return new ActionDefinitionArgumentDescriptor()
        {
            Name = this.Name,
            Description = this.Description,
            ActionDefinition = argument is Text t ? t.Value : string.Empty
        };
    }

     /// <summary>
     /// Each single quote is doubled so the reader's string parsing restores it, so it's is written
     /// as 'it''s'.
     /// </summary>
     public override string? ToString()
        => $"'{_ActionDefinition!.Replace("'", "''")}'";
}
