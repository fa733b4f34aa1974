/*
 * Shares content with a note under a code and fetches shared data by code, each wrapped in a
 * Result.
 */
using System.Threading.Tasks;
using Skipper.Core.Models;

namespace Skipper.Core.Interfaces;

public interface IDataShareService
{
    Task<Result<SharedDataLink>> ShareData(string content, string note, string code);
    Task<Result<SharedData>> GetSharedData(string code);
}
