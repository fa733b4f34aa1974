/*
 * Plain data holder pairing a name, text and icon with a trigger.
 */
namespace Skipper.Core.Content;

public class Instructions
{
    public string Name { get; set; }
    public string Text { get; set; }
    public string Icon { get; set; }
    public InstructionTrigger Trigger { get; set; }
}
