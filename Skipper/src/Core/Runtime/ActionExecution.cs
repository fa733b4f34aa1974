/*
 * Adapts an action definition to the runtime's instruction model. FromInstruction reads the first
 * argument's text and parses it with ActionDefinition.FromString, and RunAsync later runs the
 * parsed action. GetInstructionDescriptor describes the "action" instruction and its single action
 * argument.
 */
using Avalonia.Media;
using ReactiveUI;
using Skipper.Core.Actions;
using Skipper.Interfaces;
using Skipper.Models;
using Skipper.ViewModels;
using System;
using System.Buffers;
using System.ComponentModel;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Splat;

namespace Skipper.Core.Runtime
{
    public class ActionExecution : AsyncExecution
    {
        ActionDefinition? _action;

        public ActionExecution()
        {
        }
        public static Execution FromInstruction(Instruction instruction)
        {
            // A missing or non-Text first argument becomes an empty string before parsing.
            string action = (instruction.GetArgument(0) as Text)?.Value ?? "";
            return new ActionExecution()
            {
                _action = ActionDefinition.FromString(action)
            };
        }

        /// <summary>
        /// kind defaults to Action, so other instruction kinds can reuse the same descriptor.
        /// </summary>
        public static InstructionDescriptor GetInstructionDescriptor(InstructionKind kind=InstructionKind.Action) 
        {
            InstructionDescriptor descriptor = new InstructionDescriptor();
            descriptor.Name = "action";
            descriptor.Description = "Executes an action.";
            descriptor.Category = "Actions";
            descriptor.Icon = "fa-solid fa-bolt-lightning";
            descriptor.ArgumentsDescription = "Runs action {0}";
            descriptor.Kind = kind;
            descriptor.Arguments = new ArgumentDescriptor[]
            {
                new ActionDefinitionArgumentDescriptor()
                {
                    Name="Action",
                    Description="The action to execute."
                }
            };
            return descriptor;
        }
        public override Task RunAsync(RuntimeContext context, CancellationToken? cancellationToken = default)
        {
            // With no parsed action this completes at once. The cancellation token is not passed
            // to Run.
            return _action?.Run() ?? Task.CompletedTask;
        }
    }
}
