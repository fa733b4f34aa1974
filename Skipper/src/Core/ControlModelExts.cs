/*
 * String helpers for control property values. They recognise the $Binding and @Resource prefixes,
 * turn colour names or resource keys into brushes, and split quoted key=value argument lists. They
 * also convert strings to typed values and turn binding text into SKBinding or SKBindingInfo
 * objects. The brush helpers read Application.Current, so they need a running Avalonia
 * application. There are two binding parsers: ParseBinding defers to BindingInfo.Parse, while
 * ParseBindingInfo splits the text itself after the first space.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Newtonsoft.Json.Linq;
using ReactiveUI;
using Skipper.Core.Models;
using Skipper.Models;
using Skipper.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Text;
using Avalonia;
using Skipper.Core;
using Avalonia.Controls.Documents;
using System.Globalization;

namespace Skipper.Core
{
    /// <summary>
    /// Extension methods for working with control property values
    /// </summary>
    public static class ControlModelExts
    {
        public const string BindingPrefix = "$Binding";
        public const string ResourcesPrefix = "@Resource";

        /// <summary>
        /// Looks the name up only in the theme dictionary of the current actual theme variant. An
        /// immutable solid brush is copied into a new mutable SolidColorBrush; any other resource
        /// type, or a missing key, gives null.
        /// </summary>
        static Brush? TryGetThemeBrush(string name)
        {
            if(((IResourceNode)Application.Current!.Resources.ThemeDictionaries[Application.Current!.ActualThemeVariant]).TryGetResource(name,Application.Current.ActualThemeVariant, out var val))
            {
                if(val is Avalonia.Media.Immutable.ImmutableSolidColorBrush b)
                {
                    return new SolidColorBrush(b.Color);
                }
            }

            return null;
        }

        /// <summary>
        /// Tries these in order: the literal "Accent" maps to the theme's AccentColor, then
        /// Color.TryParse handles named colours and hex such as "#FF0000", then any application
        /// resource with that key is returned if it is a Brush. Otherwise the result is null.
        /// </summary>
        public static Brush? ParseBrush(this string str)
        {

            if (str == "Accent")
            {
                return (SolidColorBrush?)TryGetThemeBrush("AccentColor");
            }                
            if (Color.TryParse(str, out var color))
            {
                return new SolidColorBrush(color);
            }
            if(Application.Current.TryGetResource(str, out var brush))
            {
                return brush as Brush;
            }    
            return null;
        }

        /// <summary>
        /// A null string yields false instead of throwing.
        /// </summary>
        public static bool IsBinding(this string str)
        {
            return str?.StartsWith(BindingPrefix)==true;    
        }
        public static bool IsResourceBinding(this string str)
        {
            return str?.StartsWith(ResourcesPrefix) == true;
        }

        /// <summary>
        /// Removes one pair of surrounding single quotes and collapses each doubled inner quote to
        /// one, so 'it''s' becomes it's. Text not quoted on both ends, or a lone quote, comes back
        /// unchanged.
        /// </summary>
        private static string ClearValue(ReadOnlySpan<char> span)
        {
            if(span.Length>1 && span[0]=='\'' && span[^1]=='\'')
            {
                var end = span.Slice(1, span.Length - 2);
                if(end.IndexOf('\'')==-1)
                {
                    return end.ToString();
                }    

                StringBuilder b = new StringBuilder(span.Length + 4);
                for(int i = 0; i < end.Length; i++)
                {
                    // For a doubled quote, one quote is emitted and its partner skipped. A single
                    // unpaired inner quote is copied as is.
                    if (end[i] == '\'' && i+1<=end.Length-1 && end[i+1]=='\'')
                    {
                        b.Append(end[i]);
                        ++i;
                    }
                    else
                    {
                        b.Append(end[i]);
                    }
                }
                return b.ToString();
            }    
            return span.ToString();
        }

        /// <summary>
        /// Splits text such as a=1,b='x,y' in one pass. Outside quotes, '=' ends a key, and a comma
        /// or the last character ends a value. Inside quotes both are literal. Values pass through
        /// ClearValue, so the example yields a=1 and b=x,y. Keys are not trimmed, and a repeated
        /// key makes Dictionary.Add throw.
        /// </summary>
        public static Dictionary<string, string> ParseArgumentString(this string str)
        {
            ReadOnlySpan<char> span = str.AsSpan();
            Dictionary<string,string> dictionary = new Dictionary<string, string>();

            int lastSplit = -1;
            char c = ' ';
            bool inString = false;
            char next = ' ';
            // Because key starts non-null, the first segment is kept even without '='; the whole
            // segment then becomes its value.
            string? key="";
            for(int i=0;i<span.Length;++i)
            {
                c = span[i];
                // Past the end, next reads as a space, so a quote in the final position always
                // closes the string.
                next = (i + 1 < span.Length) ? span[i + 1] : ' ';

                if (!inString && c=='\'')
                {
                    inString = true;
                    continue;
                }

                if (inString && c=='\'')
                {
                    if(next=='\'')
                    {

                        // Skips the second quote of a doubled pair. Both quotes stay in the slice,
                        // and ClearValue collapses them later.
                        ++i;
                        continue;
                    }    
                    else
                    {
                        inString = false;
                    }    
                }

                if(!inString && c=='=')
                {
                    key = span.Slice(lastSplit + 1, i - lastSplit - 1).ToString();
                    lastSplit = i;
                }

                if (!inString)
                {
                    if (c==',' || i == span.Length-1)
                    {
                        var len = i - lastSplit - 1;
                        if (key != null)
                        {
                           
                            // At the last character the value includes that character, whereas a
                            // comma is excluded. For a=1,b=2 the final slice starts after the '='
                            // with length 0+1, giving "2".
                            if (i == span.Length - 1) 
                                len = len + 1;
                            // process key=value
                            dictionary.Add(key, ClearValue(span.Slice(lastSplit+1, len)));
                            
                        }
                        lastSplit = i;
                        // A segment without '=' after this one has no key and is skipped.
                        key = null;

                    }
                }    

            }
            return dictionary;
        }

        /// <summary>
        /// Uses Convert.ChangeType with the invariant culture, so "1.5" gives 1.5 whatever the
        /// locale. Null input or any conversion failure returns defaultValue instead of throwing.
        /// </summary>
        public static T? TryParse<T>(this string str, T? defaultValue = default(T))
        {
            if (str == null)
            {
                return defaultValue;
            }

            try
            {
                return (T?)Convert.ChangeType(str, typeof(T), CultureInfo.InvariantCulture);
            }
            catch
            {
                return defaultValue;
            }
        }

        public static string? ParseResourceBinding(this string str)
        {
            if (str != null && IsResourceBinding(str))
            {
                // Skips the prefix plus the one separator character after it, so "@Resource Key"
                // yields "Key".
                return str?.Substring(ResourcesPrefix.Length + 1);
            }
            return null;
        }

        public static SKBinding? ParseBinding(this string str, Type? targetType=null)
        {
            // Returns null when BindingInfo.Parse rejects the text. A null targetType binds as
            // object.
            if (BindingInfo.Parse(str, out var bindingInfo))
            {
                if (targetType == null)
                    targetType = typeof(object);
                FormatOptions options = new FormatOptions()
                {
                     DontConvert=bindingInfo.DontConvert,
                     Multiply = bindingInfo.Multiply,
                     NumberFormat = bindingInfo.NumberFormat,
                     Offset = bindingInfo.Offset,

                };
                return SKBinding<object>.Make(targetType, bindingInfo.Source, bindingInfo.Path,bindingInfo.Converter,bindingInfo.Unit,bindingInfo.ConverterArgument,options);
            }
            return null;
        }

        public static SKBindingInfo? ParseBindingInfo(this string str)
        {
            // Requires the $Binding prefix and a space. Everything after the first space is the
            // argument list, so "$Binding path=a.b, unit=m" gives Path a.b and Unit m. Text with
            // no space returns null.
            if(str!=null && str.StartsWith(BindingPrefix))
            {
                int i = str.IndexOf(' ');
                if (i > 0)
                {
                    FormatOptions? options = new FormatOptions();

                    // Splits on every comma, then on the first '=' only, trimming both sides.
                    // Unlike ParseArgumentString, quotes get no special treatment here. A part
                    // without '=' gets a null value.
                    var d = str.Substring(i + 1).Split(',').Select(p => p.Split('=', 2)).Select(p => new Tuple<string, string?>(p[0].Trim(), p.Length == 2 ? p[1].Trim() : null)).ToArray();
                    string path = "";
                    string? converterName = null;
                    string? arg = null;
                    string? unit = null;
                    string? source=null;
                    foreach (var p in d)
                    {
                        // Keys match case-insensitively and unknown keys are ignored. A repeated
                        // key overwrites the earlier value.
                        switch (p.Item1.ToLower())
                        {
                            case "offset":
                                // An offset or multiply that does not parse as a float becomes 0.
                                options.Offset = TryParse<float>(p.Item2,0);
                                break;
                            case "multiply":
                                options.Multiply = TryParse<float>(p.Item2, 0);
                                break;
                            case "format":
                                options.NumberFormat = p.Item2;
                                break;
                            case "path":
                                // Path stays "" when no path key appears, but a bare path key with
                                // no '=' sets it to null.
                                path = p.Item2;
                                break;
                            case "converter":
                                converterName = p.Item2;
                                break;
                            case "unit":
                                unit = p.Item2;
                                break;
                            case "argument":
                                arg = p.Item2;
                                break;
                            case "dontconvert":
                                // Conversion to bool accepts "true" or "false" in any letter case.
                                // Other text, such as "1", gives false.
                                options.DontConvert = TryParse<bool>(p.Item2,false);
                                break;
                            case "source":
                                source= p.Item2;
                                break;

                        }    

                    }

                    return new SKBindingInfo()
                    {
                         Source= source,
                         Path= path,
                         Converter=converterName,
                         Unit=unit,
                         ConverterArgument=arg,
                         FormatOptions = options

                    };
                }    
                return null;
            }    
            return null;
        }
    }
}
