using Skipper.Connection.Model;

namespace Skipper.Core.Models
{
    /// <summary>
    /// A path the server knows, with its meta data.
    /// </summary>
    public class SignalKPath : SignalKPathInfo
    {
        public SignalKPath(string path) : base(path)
        {
        }
    }
}
