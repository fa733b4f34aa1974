using System;

namespace Skipper.Models
{
    /// <summary>
    /// Converter request a binding passes when it registers with the data service.
    /// </summary>
    public class SKConverterDescriptor
    {
        public string Type { get; set; }    // e.g. temperature
        public string Argument { get; set; }// e.g. hot
        public string Unit { get; set; }    // e.g. K
    }
}
