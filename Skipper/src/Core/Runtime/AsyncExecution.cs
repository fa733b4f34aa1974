/*
 * Base for steps that must be awaited; the runners and IfExecution check for this type and call
 * RunAsync instead of Run.
 */
namespace Skipper.Core.Runtime
{
    public abstract class AsyncExecution : Execution
    {
        public abstract Task RunAsync(RuntimeContext context, CancellationToken? cancellationToken = null);
    

        public override void Run(RuntimeContext context)
        {
            throw new NotSupportedException("Async execution must be called async using RunAsync method.");
        }

    }
}
