/*
 * Describes an instruction runtime for editing: the instructions on offer, the argument types
 * valid for one instruction argument, the descriptor of a given instruction, options for a keyword
 * argument, and an optional preview control updated from instruction text.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Skipper.Core.Runtime;

namespace Skipper.Core.Interfaces;

public interface IRuntimeDescription
{
    IEnumerable<InstructionDescriptor> AvailableInstructions { get; }
    IEnumerable<ArgumentTypeDescription> GetAvailableArguments(InstructionDescriptor instructionDescriptor, ArgumentDescriptor argument);
    InstructionDescriptor GetDescriptor(Instruction instruction);
    
    string[] GetOptions(KeywordArgumentDescriptor keywordArgumentDescriptor);
    bool AllowPreview { get; }
    Control GetPreviewControl();
    void UpdatePreview(Control control, string instructions);
}
