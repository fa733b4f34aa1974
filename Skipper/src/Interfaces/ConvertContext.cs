/*
 * Carries one incoming Signal K value with its key, source and path; the receiving binding fills
 * in options, argument and units before converting.
 */
using Skipper.Connection.Model;
using Skipper.Core.Models;
using Newtonsoft.Json.Linq;
using Skipper.Models;
using System.Numerics;

namespace Skipper.Interfaces
{
    public class ConvertContext
    {
        public JToken Input { get; set; }
        public SignalKPathInfo Path { get; set; }
        public FormatOptions Options { get; set; }
        public string Key { get; set; }
        public string Argument { get; set; }
        public string Source { get; set; }
        public string Units { get; set; }
    }
}
