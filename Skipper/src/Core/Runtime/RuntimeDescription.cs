/*
 * Abstract base for describing a runtime. It keeps a registry of instruction descriptors with
 * unique names and maps argument categories to the argument types offered for them.
 * RegisterInstruction fills the registry and can be chained. GetDescriptor finds an entry by
 * instruction name and returns the result of CreateFromInstruction for that instruction.
 * Subclasses supply preview handling, keyword options and the argument lists for each instruction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Skipper.Core.Interfaces;

namespace Skipper.Core.Runtime
{
    public abstract class RuntimeDescription : IRuntimeDescription
    {

        /// <summary>
        /// Static, so every subclass shares this one table of names, descriptions and icons.
        /// </summary>
        protected static readonly Dictionary<ArgumentType, ArgumentTypeDescription> _argumentTypeDescriptions = new()
        {
            { ArgumentType.Binding , new ArgumentTypeDescription(ArgumentType.Binding,"Binding","A binding argument type","fa-link") },
            { ArgumentType.Range, new ArgumentTypeDescription(ArgumentType.Range,"Range","A range argument type","fa-arrows-left-right") },
            { ArgumentType.Color, new ArgumentTypeDescription(ArgumentType.Color,"Color","A color argument type","fa-palette") },
            { ArgumentType.Text , new ArgumentTypeDescription(ArgumentType.Text,"Text","A text argument type","fa-quote-left") },
            { ArgumentType.Number, new ArgumentTypeDescription(ArgumentType.Number,"Number","A number argument type","fa-hashtag") },
            { ArgumentType.Icon, new ArgumentTypeDescription(ArgumentType.Icon,"Icon","A icon argument type","fa-solid fa-font-awesome") },

        };
        
        private readonly List<InstructionDescriptor> _availableInstructions = new();
        
        public IEnumerable<InstructionDescriptor> AvailableInstructions => _availableInstructions;

        public InstructionDescriptor GetDescriptor(Instruction instruction)
        {
            ArgumentNullException.ThrowIfNull(instruction);
            
            // Names are compared with ordinal, case-sensitive string equality, and the name checks
            // in both methods use the same rule.
            InstructionDescriptor? descriptor = _availableInstructions.FirstOrDefault(d => d.Name == instruction.Name);
            if (descriptor is not null)
                return descriptor.CreateFromInstruction(instruction);
            
            throw new ArgumentException("No instruction descriptor found for '" + instruction.Name + "'.");
        }

        public RuntimeDescription RegisterInstruction(InstructionDescriptor descriptor)
        {
            ArgumentNullException.ThrowIfNull(descriptor);
            
            // Duplicate names are rejected, so each name matches at most one descriptor and the
            // lookup in GetDescriptor cannot be ambiguous.
            if (_availableInstructions.Any(d => d.Name == descriptor.Name))
                throw new InvalidOperationException(
                    "An instruction with the name '" + descriptor.Name + "' is already registered.");
            
            _availableInstructions.Add(descriptor);
            // Returning this lets registrations be chained, as in
            // RegisterInstruction(a).RegisterInstruction(b).
            return this;
        }

        protected IEnumerable<ArgumentTypeDescription> GetAvailableArguments(ArgumentType argumentType)
        {
            List<ArgumentTypeDescription> types = new();
            // Value gives Text, Number and Color. Any gives Color, Range, Text, Number and
            // Binding. Every other category, including Binding, gives an empty list.
            switch (argumentType)
            {
                case ArgumentType.Value :
                    types.Add(_argumentTypeDescriptions[ArgumentType.Text]);
                    types.Add(_argumentTypeDescriptions[ArgumentType.Number]);
                    types.Add(_argumentTypeDescriptions[ArgumentType.Color]);
                    break;
                case ArgumentType.Any:
                    types.Add(_argumentTypeDescriptions[ArgumentType.Color]);
                    types.Add(_argumentTypeDescriptions[ArgumentType.Range]);
                    types.Add(_argumentTypeDescriptions[ArgumentType.Text]);
                    types.Add(_argumentTypeDescriptions[ArgumentType.Number]);
                    types.Add(_argumentTypeDescriptions[ArgumentType.Binding]);
                    break;
            }

            return types;
        }

        public abstract bool AllowPreview { get; }
        public abstract string[] GetOptions(KeywordArgumentDescriptor keywordArgumentDescriptor);
        public abstract IEnumerable<ArgumentTypeDescription> GetAvailableArguments(InstructionDescriptor instructionDescriptor, ArgumentDescriptor argument);
        public abstract Control GetPreviewControl();
        public abstract void UpdatePreview(Control control, string instructions);

    }
}
