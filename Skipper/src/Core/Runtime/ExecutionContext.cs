/*
 * Compiles parsed instruction chains into linked Execution steps and runs them against a
 * RuntimeContext. Factories registered by instruction name turn each Instruction, and recursively
 * its Next chain, into steps. Initialize must run first, since it stores the context and the root
 * step array that the runners read. Run, RunAsync and RunIf call Start, walk the roots in order
 * while the shared IsStopped flag is clear, then call End. Chained steps run only when a root step
 * calls its Next.
 */
using Skipper.Core.Models;
using Skipper.Interfaces;
using Splat;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Skipper.Core.Runtime;


/// <summary>
/// One runnable step. Next holds the step built from the instruction's Next, and it runs only if
/// this step calls it.
/// </summary>
public abstract class Execution
{
    public abstract void Run(RuntimeContext context);
    public Execution? Next { get; set; }
}

/// <summary>
/// Holds the stop flag shared by the runners and the steps, plus the abstract binding and property
/// access that arguments and steps use.
/// </summary>
public abstract class RuntimeContext
{
    public bool IsStopped { get; set; }

    protected void ReportIssue(string source, string message)
    {

    }

    public void Break()
    {
        this.IsStopped = true;
    }

    public void Start()
    {
        this.IsStopped = false;
    }

    /// <summary>
    /// End also sets the stop flag, so after a run IsStopped reads true until Start clears it.
    /// </summary>
    public virtual void End()
    {
        this.IsStopped = true;
    }

    /// <summary>
    /// RunAsync calls this hook before each step, and returning false skips that step. The index is
    /// passed by ref so an override can move the loop; setting i to max ends the loop after this
    /// pass, because i++ then makes it max+1.
    /// </summary>
    internal virtual bool OnStep(ref int i,int max, Execution exec) => true;
    
    public abstract void SetProperty(string key, string property, object? value);
    public abstract object? GetBinding(BindingInfo key);
    
}

public class ExecutionContext : IEnumerable<Execution>
{
    /// <summary>
    /// Maps instruction names to factories. RegisterInstruction uses Add, so registering a name a
    /// second time throws.
    /// </summary>
    readonly Dictionary<string, Func<Instruction, ExecutionContext, Execution>> factories=new();
    private ConcurrentDictionary<string, object?> _arguments = new();
    private Execution[] _runtime;
    RuntimeContext? _context;

    public void Set(string key, object? value)
    {
        this._arguments[key]=value;
    }

    /// <summary>
    /// Returns default both when the key is missing and when the stored value is not a T, so
    /// Get&lt;int&gt; on a stored string yields 0.
    /// </summary>
    public T? Get<T>(string key)
    {
        if (_arguments.TryGetValue(key, out var v))
            if (v is T t)
                return t;
        return default;
    }

    public ExecutionContext RegisterInstruction<T>( string name, Func<Instruction, ExecutionContext, Execution> func) where T : Execution, new()
    {
        this.factories.Add(name, func);
        return this;
    }
    /// <summary>
    /// Builds the step for one instruction and recurses along Next, so a;b;c becomes three linked
    /// steps. A name with no factory throws ArgumentException carrying that name.
    /// </summary>
    public Execution Create(Instruction instruction)
    {
        if (factories.TryGetValue(instruction.Name, out var function))
        {
            var execution = function(instruction, this);
            if (instruction.Next is not null)
            {
                execution.Next = Create(instruction.Next);
            }

            return execution;
        }
        throw new ArgumentException(instruction.Name);

    }
    public void Initialize(IEnumerable<Instruction> instructions, RuntimeContext context)
    {
        _context=context;
        // Only roots land in the array; chained instructions exist only through Next links.
        _runtime = instructions.Select(i => Create(i)).ToArray();
    }

    /// <summary>
    /// Runs only roots of type T that pass the filter. The stop check comes after the filter, and
    /// any exception from a step is caught so the loop goes on.
    /// </summary>
    public  async Task RunIf<T>(Func<T, bool> where) where T: Execution
    {
        try
        {
            _context!.Start();
            foreach(var e in _runtime)
            {
                if (e is T t && where(t))
                {
                    if (_context.IsStopped) break;

                    try
                    {
                        if (e is AsyncExecution executionAsync)
                        {
                            await executionAsync.RunAsync(_context);
                            continue;
                        }
                        e.Run(_context);
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
            _context.End();
        }
        catch(Exception ex)
        {
        }
    }

    /// <summary>
    /// Hands each root of type T to the action without running it. The walk ends early once
    /// IsStopped is set.
    /// </summary>
    public void ForEachExecution<T>(Action<T> action ) where T :Execution
    {
        _context!.Start();
        foreach (var e in _runtime.OfType<T>())
        {
            if (_context.IsStopped) break;
            action(e);
        }
        _context.End();
    }

    protected virtual void OnStep(ref int index, int maximum, Execution execution)
    {
        
    }

    public Task RunAsync(CancellationToken? cancellationToken = null)
    {


        // Uses the context stored by Initialize, which must have run first.
        return RunAsync(_context!, cancellationToken);

    }

    /// <summary>
    /// Start, the stop check and End all use the context argument. A step that throws is logged
    /// and the run goes on.
    /// </summary>
    public async Task RunAsync(RuntimeContext context, CancellationToken? token = null)
    {
        try
        {
            context.Start();

            int max = _runtime.Length;
            for (int i = 0; i < max; i++)
            {
                // The stop flag and cancellation are checked only between roots; a running step
                // sees the token only if it reads it.
                if (context.IsStopped) break;
                if (token?.IsCancellationRequested == true)
                    break;
                var e = _runtime[i];

                if(context.OnStep(ref i, max, e))
                {
                    try
                    {
                        if (e is AsyncExecution executionAsync)
                        {
                            await executionAsync.RunAsync(context,token);
                            continue;
                        }
                        e.Run(context);
                    }
                    catch (Exception ex)
                    {
                        LogStepError(e, ex);

                    }
                }
                
            }
        }
        catch (Exception ex)
        {
        }
        // End is reached even when the loop exits through an exception.
        context.End();

    }

    /// <summary>
    /// Synchronous run. An AsyncExecution step throws NotSupportedException, which is caught and
    /// logged like any failing step, so that step is skipped.
    /// </summary>
    public void Run()
    {
        try
        {
            _context!.Start();
            foreach (var e in _runtime)
            {
                if (_context.IsStopped) break;
                try
                {
                    if (e is AsyncExecution executionAsync)
                    {
                        throw new NotSupportedException();
                        
                    }
                    e.Run(_context);
                }
                catch (Exception ex)
                {
                    LogStepError(e, ex);
                }
            }
        }
        catch (Exception ex)
        {

        }
        _context!.End();
    }

    /// <summary>
    /// When no ILog is registered, the null-conditional call drops the error.
    /// </summary>
    private static void LogStepError(Execution execution, Exception ex) =>
        Locator.Current.GetService<ILog>()?.LogError($"Step {execution.GetType().Name} failed", ex);

    /// <summary>
    /// Enumerates only root steps, in the order given to Initialize.
    /// </summary>
    public IEnumerator<Execution> GetEnumerator()=> this._runtime.AsEnumerable().GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()=>GetEnumerator();


   
}
