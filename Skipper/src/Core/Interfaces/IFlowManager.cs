/*
 * Lists available flows and starts one by name asynchronously, returning a Result.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Skipper.Core.Models;
 
namespace Skipper.Core.Interfaces;

public interface IFlowManager
{
    IEnumerable<FlowDescription> GetAvailableFlows();
    Task<Result> StartFlowAsync(string name);
}
