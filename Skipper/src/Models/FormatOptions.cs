/*
 * Per-binding numeric formatting settings; a binding given none creates a fresh instance.
 */
using Newtonsoft.Json.Linq;
using Skipper.Interfaces;

namespace Skipper.Models
{
    public class FormatOptions
    {
        public static FormatOptions Default { get; } = new FormatOptions();

        public string NumberFormat { get; set; }
        public double? Offset { get; set; }
        public double? Multiply { get; set; }
        public bool DontConvert { get; set; }
        public bool OutputUnits { get; set; }

        /// <summary>
        /// Adds Offset first, then multiplies, skipping whichever is null; for example 10 with
        /// Offset 2 and Multiply 3 gives 36.
        /// </summary>
        public double ComputeOffset(double number)
        {
            double value = number;
            if (Offset != null)
                value += (double)Offset;
            if (Multiply != null)
                value *= (double)Multiply;
            return value;
        }
    }
}
