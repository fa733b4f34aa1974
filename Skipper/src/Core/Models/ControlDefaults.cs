/*
 * Per-control default values keyed by property name, checked before the model's own defaults.
 */
using System.Collections.Generic;


namespace Skipper.Core.Models
{
    public class ControlDefaults
    {
        /// <summary>
        /// Keys are matched against reflected property names when ControlPropertyInfo looks up a
        /// default value.
        /// </summary>
        public Dictionary<string, string> DefaultValues { get; set; } = new Dictionary<string, string>();
    }
}
