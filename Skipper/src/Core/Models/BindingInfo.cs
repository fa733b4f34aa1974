/*
 * Holds the settings of a binding expression written as "$Binding key=value,..." and converts
 * between that text and typed fields. Parse reads the keys after the first space, ignoring case
 * and skipping keys it does not know. ToString writes the text back out and leaves out empty
 * strings and neutral numbers, so a value that is parsed and then written again keeps only the
 * settings that matter. Empty marks the result of a failed parse.
 */
using System.Linq;
using System;
using System.Collections.Generic;


namespace Skipper.Core.Models
{
    public struct BindingInfo
    {
        /// <summary>
        /// The initializer runs the parameterless constructor, so Empty also has Multiply 1.0, and
        /// IsEmpty is the only field that tells it apart from a fresh instance.
        /// </summary>
        public static readonly BindingInfo Empty = new BindingInfo()
        {
            IsEmpty = true
        };

        /// <summary>
        /// default(BindingInfo) does not run this constructor, which leaves Multiply at 0 and
        /// IsEmpty at false. Only new BindingInfo() gives the neutral multiplier of 1.0.
        /// </summary>
        public BindingInfo()
        {
            Offset = 0.0;
            NumberFormat = null;
            Path = null;
            Unit = null;
            ConverterArgument = null;
            Converter = null;
            DontConvert = false;
            Source = null;
            Multiply = 1.0;
        }

        public double Offset { get; set; }
        public double Multiply { get; set; }
        public string NumberFormat { get; set; }
        public string Path { get; set; }
        public string Unit { get; set; }
        public string ConverterArgument { get; set; }
        public string Converter { get; set; }
        public bool DontConvert { get; set; }
        public string Source { get; set; }

        public bool IsEmpty { get; init; }


        /// <summary>
        /// Returns false and sets bindingInfo to Empty unless the text starts with "$Binding" and
        /// has a space after that prefix. For example, "$Binding" on its own fails, while "$Binding
        /// path=Temp" sets Path to "Temp" and returns true.
        /// </summary>
        public static bool Parse(string binding, out BindingInfo bindingInfo)
        {
            bool result = false;
            bindingInfo = Empty;
            if (binding?.StartsWith("$Binding") == true)
            {
                int split = binding.IndexOf(' ');
                if (split > 0)
                {
                    string arguments = binding.Substring(split + 1);
                    var arg = arguments.ParseArgumentString();
                    // The struct is rebuilt here so that keys missing from the argument text keep
                    // their constructor values instead of those of Empty.
                    bindingInfo = new BindingInfo();

                    foreach (var setting in arg)
                    {
                        // Keys are lowered before matching, so "Path" and "PATH" are treated the
                        // same. When a key is repeated, the last one wins.
                        switch (setting.Key.ToLower())
                        {
                            case "offset":
                                // Text that does not parse takes the 0.0 passed as the fallback.
                                bindingInfo.Offset = setting.Value.TryParse<double>(0.0);
                                break;

                            case "multiply":
                                bindingInfo.Multiply = setting.Value.TryParse<double>(0.0);
                                break;

                            case "format":
                                bindingInfo.NumberFormat = setting.Value;
                                break;

                            case "path":
                                bindingInfo.Path = setting.Value;
                                break;

                            case "converter":
                                bindingInfo.Converter = setting.Value;
                                break;

                            case "unit":
                                bindingInfo.Unit = setting.Value;
                                break;

                            case "argument":
                                bindingInfo.ConverterArgument = setting.Value;
                                break;

                            case "dontconvert":
                                // Only the text "true" in any case turns this on. Any other value,
                                // or none, leaves it off.
                                bindingInfo.DontConvert = setting.Value?.ToLower() == "true";
                                break;

                            case "source":
                                bindingInfo.Source = setting.Value;
                                break;
                        }
                    }

                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Quotes a value only when it contains a single quote or a comma, and doubles any quotes
        /// inside it. For example, "a,b" becomes "'a,b'" and "it's" becomes "'it''s'". Other text,
        /// including null, is returned unchanged.
        /// </summary>
        private static string Escape(string str)
        {
            return str != null && str.IndexOfAny(new[] { '\'', ',' }) != -1 ? "'" + str.Replace("'", "''") + "'" : str;
        }

        /// <summary>
        /// Offset is written only when it is not 0 and Multiply only when it is not 1, both in
        /// invariant culture so a decimal point is always ".". Entries with null or empty values
        /// are dropped. For example, a fresh instance with only Path "Temp" gives "$Binding
        /// path=Temp".
        /// </summary>
        public override string ToString()
        {
            string init = "$Binding ";
            string joiner = ",";
            var args = new Dictionary<string, string>
                {
                    { "path", this.Path },
                    { "converter", this.Converter },
                    { "format", Escape(this.NumberFormat) },
                    { "unit", Escape(this.Unit) },
                    { "argument", Escape(this.ConverterArgument) },
                    { "offset", this.Offset != 0.0 ? this.Offset.ToString(System.Globalization.CultureInfo.InvariantCulture) : null },
                    { "multiply", this.Multiply != 1.0 ? this.Multiply.ToString(System.Globalization.CultureInfo.InvariantCulture) : null },
                    { "dontconvert", this.DontConvert ? "true" : null },
                    { "source", this.Source }
                }.Where(v => !string.IsNullOrEmpty(v.Value)).Select(x => x.Key + "=" + x.Value);
            return init + string.Join(joiner, args);
        }
    }
}
