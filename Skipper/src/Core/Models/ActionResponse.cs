/*
 * Result of an action: a success flag, an error message and, in the generic form, a data payload.
 */
namespace Skipper.Core.Models
{
    public class ActionResponse
    {
        public bool IsSuccess { get; set; }
        public string ErrorMessage  { get; set; }
    }
    public class  ActionResponse<T> : ActionResponse
    {
        public T Data {get;set;}

    }
}
