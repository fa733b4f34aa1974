using Avalonia.Media;
using ReactiveUI;
using Skipper.Core.Actions;
using Skipper.Interfaces;
using Skipper.Models;
using Skipper.ViewModels;
using System;
using System.Buffers;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Skipper.Core.Models;
using Splat;

namespace Skipper.Core.Runtime
{
    /// <summary>
    /// Represents an argument of an action, converted by an action descriptor
    /// </summary>
    public abstract class Argument
    {
        /// <summary>
        /// Retrieves the value of the argument
        /// </summary>
        /// <param name="context">The runtime context</param>
        public abstract object? GetValue(RuntimeContext context);

        /// <summary>
        /// Gets the type of argument
        /// </summary>
        public abstract ArgumentType ArgumentType { get; }

    }

    /// <summary>
    /// Represents a string of text
    /// </summary>
    public class Text : Argument
    {
        public string? Value { get; set; }
        public override object? GetValue(RuntimeContext context)
        {
            return Value;
        }

        public override ArgumentType ArgumentType => ArgumentType.Text;
    }

    /// <summary>
    /// Represents a fixed floating point number
    /// </summary>
    public class Number : Argument
    { 
        public double Value { get; set; }

        public override object? GetValue(RuntimeContext context)
        {
            return Value;
        }

        public override ArgumentType ArgumentType => ArgumentType.Number;
    }

    /// <summary>
    /// Represents a data update binding
    /// </summary>
    public class Binding: Argument
    {
        /// <summary>
        /// Path holds a full binding string and is parsed on every GetValue. Text that does not
        /// parse yields null instead of throwing.
        /// </summary>
        public string? Path { get; set; }

        public override object? GetValue(RuntimeContext context)
        {
            if(BindingInfo.Parse(Path,out var info))
            {
               return context.GetBinding(info);
            }    
            return null;
        }

        public override ArgumentType ArgumentType=>ArgumentType.Binding;
    }

    /// <summary>
    /// Represents a keyword.
    /// </summary>
    public class Keyword : Argument
    {
        public string? Name { get; set; }
        public override object? GetValue(RuntimeContext context)
        {
            return Name;
        }

        public override ArgumentType ArgumentType => ArgumentType.Keyword;
    }

    /// <summary>
    /// Represents a range (or interval)
    /// </summary>
    public class Range : Argument
    {
        public double Minimum { get; set; }
        public double Maximum { get; set; }

        /// <summary>
        /// Returns the Range itself so the consumer gets both bounds in one value.
        /// </summary>
        public override object GetValue(RuntimeContext context)
        {
            return this;
        }

        public override ArgumentType ArgumentType => ArgumentType.Range;
    }

    /// <summary>
    /// Represents a color
    /// </summary>
    public class Color : Argument
    {
        /// <summary>
        /// The color as a hex string
        /// </summary>
        public string? HexColor { get; set; }

        public override object GetValue(RuntimeContext context)
        {
            return HexColor;
        }

        public override ArgumentType ArgumentType => ArgumentType.Color;
    }

   /// <summary>
   /// Represents an icon (for use in button icons etc.)
   /// </summary>
    public class Icon:Argument
    {
      public string? Value { get; set; }


      public override ArgumentType ArgumentType => ArgumentType.Icon;


      public override object GetValue(RuntimeContext context)
      {
         return Value;
      }
   }

    /// <summary>
    /// Denotes a descriptor for an argument of an action
    /// </summary>
    public abstract class ArgumentDescriptor : ViewModelBase
    {
        /// <summary>
        /// The name of the argument
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// The description of the argument
        /// </summary>
        public string? Description { get; set; }

        /// <summary>
        /// The argument type
        /// </summary>
        public ArgumentType ArgumentType { get; protected set; }

        /// <summary>
        /// Instantiates an instance of the this class
        /// </summary>
        /// <param name="argument">The argument to apply</param>
        /// <returns>The newly created instance</returns>
        /// <exception cref="ArgumentException">The provided argument is misconfigured/mismatched with this class</exception>
        public abstract ArgumentDescriptor Create(Argument argument);
    }

    /// <summary>
    /// Denotes a number for an argument
    /// </summary>
    public sealed class NumberArgumentDescriptor : ArgumentDescriptor
    {
        private double? _Value;
        /// <summary>
        /// Initializes a new instance of the <see cref="NumberArgumentDescriptor"/> class.
        /// </summary>
        public NumberArgumentDescriptor()
        {
            // Minimum and Maximum are init-only and raise no change notification, so Create must
            // copy them into each new instance. Only Value notifies an editor bound to it.
            ArgumentType = ArgumentType.Number;
        }

        /// <summary>
        /// The minimum range of the number
        /// </summary>
        public double? Minimum { get; init; }

        /// <summary>
        /// The maximum range of the number
        /// </summary>
        public double? Maximum { get; init; }

        /// <summary>
        /// The value of the number
        /// </summary>
        public double? Value { get => _Value; set { _Value = value; OnPropertyChanged(nameof(Value)); } }

        /// <summary>
        /// Works as a prototype. Name, description and the Minimum/Maximum limits come from this
        /// instance, and the value comes from the argument. A null argument gives an empty value.
        /// Any other argument type throws ArgumentException carrying its type name.
        /// </summary>
        public override ArgumentDescriptor Create(Argument argument)
        {
            if (argument is Number num)
            {
                return new NumberArgumentDescriptor
                {
                    Name = Name,
                    Description = Description,
                    Minimum = Minimum,
                    Maximum = Maximum,
                    Value = num.Value
                };
            }
            if (argument == null)
            {
                return new NumberArgumentDescriptor
                   {
                    Name = Name,
                    Description = Description,
                    Minimum = Minimum,
                    Maximum = Maximum,
                    Value = null
                };
            }
            throw new ArgumentException(argument.GetType().Name);
        }

        /// <summary>
        /// The invariant culture keeps the decimal point, so 1.5 gives "1.5" on any locale. An
        /// unset value gives null.
        /// </summary>
        public override string? ToString()
        {
            return _Value?.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// Denotes a text string argument
    /// </summary>
    public sealed class TextArgumentDescriptor : ArgumentDescriptor
    {
        private string? _Text;
        /// <summary>
        /// Initializes a new instance of the <see cref="TextArgumentDescriptor"/> class.
        /// </summary>
        public TextArgumentDescriptor()
        {
            ArgumentType = ArgumentType.Text;
        }

        /// <summary>
        /// The text of the argument
        /// </summary>
        public string? Text { get => _Text; set { _Text = value; OnPropertyChanged(nameof(Text)); } }

        /// <summary>
        /// Indicates whether this argument can have previously-entered texts when drop-down is requested
        /// </summary>
        public bool AllowDropDown { get; set; }

        /// <summary>
        /// Instances made here allow the drop-down, while those built by AnyArgumentDescriptor keep
        /// the default false. A null argument starts with empty text.
        /// </summary>
        public override ArgumentDescriptor Create(Argument argument)
        {
            if (argument is Text t)
            {
                return new TextArgumentDescriptor()
                {
                    Name = Name,
                    Description = Description,
                    Text = t.Value,
                    AllowDropDown = true
                };
            }
            if (argument == null)
            {
                return new TextArgumentDescriptor()
                {
                    Name = Name,
                    Description = Description,
                    Text = string.Empty,
                    AllowDropDown = true
                };
            }
            throw new ArgumentException(argument.GetType().Name);
        }
        /// <summary>
        /// Uses the same quote doubling that ClearValue collapses, so it's becomes 'it''s'.
        /// </summary>
        public override string? ToString()
        {
            return $"'{_Text?.Replace("'","''")}'";
        }
    }

    /// <summary>
    /// Denotes a range as argument
    /// </summary>
    public sealed class RangeArgumentDescriptor : ArgumentDescriptor
    {
        private double _Minimum;
        private double _Maximum;
        /// <summary>
        /// Initializes a new instance of the <see cref="RangeArgumentDescriptor"/> class.
        /// </summary>
        public RangeArgumentDescriptor()
        {
            ArgumentType = ArgumentType.Range;
        }

        /// <summary>
        /// The minimum of the range
        /// </summary>
        public double Minimum { get => _Minimum; set { _Minimum = value; OnPropertyChanged(nameof(Minimum)); } }

        /// <summary>
        /// The maximum of the range
        /// </summary>
        public double Maximum { get => _Maximum; set { _Maximum = value; OnPropertyChanged(nameof(Maximum)); } }

        /// <summary>
        /// A missing argument starts as the range 0 to 100. A mismatched argument type throws
        /// ArgumentException.
        /// </summary>
        public override ArgumentDescriptor Create(Argument argument)
        {
            if (argument is Range r)
            {
                return new RangeArgumentDescriptor()
                {
                    Name = Name,
                    Description = Description,
                    Minimum = r.Minimum,
                    Maximum = r.Maximum
                };
            }
            if (argument == null)
            {
                return new RangeArgumentDescriptor()
                {
                    Name = Name,
                    Description = Description,
                    Minimum = 0,
                    Maximum = 100
                };
            }
            throw new ArgumentException(argument.GetType().Name);
        }

        /// <summary>
        /// The invariant culture and a semicolon separator keep the decimal point unambiguous, so 0
        /// and 2.5 give "[0; 2.5]".
        /// </summary>
        public override string? ToString()
        {
            return $"[{_Minimum.ToString(CultureInfo.InvariantCulture)}; {_Maximum.ToString(CultureInfo.InvariantCulture)}]";
        }
    }

    /// <summary>
    /// Denotes a keyword as argument
    /// </summary>
    public sealed class KeywordArgumentDescriptor : ArgumentDescriptor
    {
        private string? _Keyword;
        /// <summary>
        /// Initializes a new instance of the <see cref="KeywordArgumentDescriptor"/> class.
        /// </summary>
        public KeywordArgumentDescriptor()
        {
            ArgumentType = ArgumentType.Keyword;
        }

        /// <summary>
        /// The keyword
        /// </summary>
        public string? Keyword { get => _Keyword; set { _Keyword = value; OnPropertyChanged(nameof(Keyword)); } }

        /// <summary>
        /// Gets or sets whether the options come from the runtime.
        /// </summary>
        public bool OptionsFromRuntime { get; set; }

        /// <summary>
        /// Gets or sets the options, if applicable.
        /// </summary>
        public string[]? Options { get; set; }

        /// <summary>
        /// Options and OptionsFromRuntime are carried over from this prototype because a Keyword
        /// argument holds only the chosen name. A null argument starts with an empty keyword.
        /// </summary>
        public override ArgumentDescriptor Create(Argument argument)
        {
            if (argument is Keyword k)
            {
                return new KeywordArgumentDescriptor()
                {
                    Name = Name,
                    Description = Description,
                    Keyword = k.Name,
                    OptionsFromRuntime= OptionsFromRuntime,
                    Options= Options!
                };
            }

            if (argument == null)
            {
                return new KeywordArgumentDescriptor()
                {
                    Name = Name,
                    Description = Description,
                    Keyword = string.Empty,
                    OptionsFromRuntime = OptionsFromRuntime,
                    Options = Options
                };
            }
            throw new ArgumentException(argument.GetType().Name);
        }

        /// <summary>
        /// Returned bare, without the quotes that text arguments get.
        /// </summary>
        public override string? ToString()
        {
            return _Keyword;
        }
    }

    /// <summary>
    /// Denotes a binding as argument
    /// </summary>
    public sealed class BindingArgumentDescriptor : ArgumentDescriptor
    {
        private string? _Path;
        /// <summary>
        /// Initializes a new instance of the <see cref="BindingArgumentDescriptor"/> class.
        /// </summary>
        public BindingArgumentDescriptor()
        {
            ArgumentType = ArgumentType.Binding;
        }

        /// <summary>
        /// The path
        /// </summary>
        public string? Path { get => _Path; set { _Path = value; OnPropertyChanged(nameof(Path)); } }

        /// <summary>
        /// Copies only the path. A null argument starts with an empty path and any other type
        /// throws ArgumentException.
        /// </summary>
        public override ArgumentDescriptor Create(Argument argument)
        {
            if (argument is Binding b)
            {
                return new BindingArgumentDescriptor()
                {
                    Name = Name,
                    Description = Description,
                    Path = b.Path,
                };
            }
            if (argument == null)
            {
                return new BindingArgumentDescriptor()
                {
                    Name = Name,
                    Description = Description,
                    Path = string.Empty
                };
            }
            throw new ArgumentException(argument.GetType().Name);
        }

        /// <summary>
        /// Wraps the path in single quotes, so a.b gives 'a.b'.
        /// </summary>
        public override string? ToString()
        {
            return $"'{Path}'";
        }
    }

    /// <summary>
    /// Denotes that any argument type can be entered
    /// </summary>
    public sealed class AnyArgumentDescriptor : ArgumentDescriptor
    {
        ArgumentDescriptor? _Argument;
        bool _IsArgumentSelected;

        /// <summary>
        /// Initializes a new instance of the <see cref="AnyArgumentDescriptor"/> class.
        /// </summary>
        public AnyArgumentDescriptor()
        {
            // Holds one concrete descriptor chosen at edit time. Argument stays null and
            // IsArgumentSelected false until one is chosen.
            ArgumentType = ArgumentType.Any;
        }

        /// <summary>
        /// Gets or sets the argument
        /// </summary>
        public ArgumentDescriptor? Argument { get => _Argument; set { _Argument = value; OnPropertyChanged(nameof(Argument)); } }

        /// <summary>
        /// Gets or sets a value indicating whether an argument is selected (as opposed to none)
        /// </summary>
        public bool IsArgumentSelected { get => _IsArgumentSelected; set { _IsArgumentSelected = value; OnPropertyChanged(nameof(IsArgumentSelected)); } }

        /// <summary>
        /// A present argument is wrapped in a matching concrete descriptor and marked selected. A
        /// null argument leaves nothing selected.
        /// </summary>
        public override ArgumentDescriptor Create(Argument argument)
        {
            if (argument != null)
            {
                var arg = GetArgument(argument);
                return new AnyArgumentDescriptor()
                {
                    Name = Name,
                    Description = Description,
                    IsArgumentSelected = true,
                    Argument = arg
                };
            }
            return new AnyArgumentDescriptor()
            {
                Name = Name,
                Description = Description,
            };
        }

        /// <summary>
        /// Replaces the current value with an empty descriptor of the chosen type. Keyword, Icon,
        /// Any and other types throw ArgumentException. IsArgumentSelected is set only after the
        /// new Argument is in place, and not at all when the type throws.
        /// </summary>
        public void UpdateArgument(ArgumentType type)
        {
            switch (type)
            {
                case ArgumentType.Text: Argument = new TextArgumentDescriptor()
                {
                    Name = Name,
                    Description = Description,
                    Text = string.Empty
                }; break;
                // Unlike Create, no Minimum or Maximum is set, so the number is unbounded.
                case ArgumentType.Number: Argument = new NumberArgumentDescriptor()
                {
                    Name = Name,
                    Description = Description,
                    Value = null
                }; break;
                case ArgumentType.Binding: Argument = new BindingArgumentDescriptor()
                {
                    Name = Name,
                    Description = Description,
                    Path = string.Empty
                }; break;
                case ArgumentType.Range: Argument = new RangeArgumentDescriptor()
                {
                    Name = Name,
                    Description = Description,
                    Minimum = 0,
                    Maximum = 100
                }; break;
                case ArgumentType.Color: Argument = new ColorArgumentDescriptor()
                {
                    Name = Name,
                    Description = Description,
                    ColorHex = string.Empty
                }; break;

                default:
                    throw new ArgumentException(type.ToString());
            }
            IsArgumentSelected = true;
        }


        /// <summary>
        /// Maps each argument class to its descriptor, copying this instance's name and
        /// description. Keyword and Icon arguments have no mapping and throw ArgumentException.
        /// Numbers get no limits, and text descriptors keep AllowDropDown false.
        /// </summary>
        ArgumentDescriptor GetArgument(Argument argument)
        {
            if (argument is Text t)
            {
                return new TextArgumentDescriptor()
                {
                    Name = Name,
                    Description = Description,
                    Text = t.Value
                };
            }
            else if (argument is Number n)
            {
                return new NumberArgumentDescriptor()
                {
                    Name = Name,
                    Description = Description,
                    Value = n.Value
                };
            }
            else if (argument is Binding b)
            {
                return new BindingArgumentDescriptor()
                {
                    Name = Name,
                    Description = Description,
                    Path = b.Path
                };
            }
            else if (argument is Range r)
            {
                return new RangeArgumentDescriptor()
                {
                    Name = Name,
                    Description = Description,
                    Minimum = r.Minimum,
                    Maximum = r.Maximum
                };
            }
            else if (argument is Color c)
            {
                return new ColorArgumentDescriptor()
                {
                    Name = Name,
                    Description = Description,
                    ColorHex = c.HexColor
                };
            }
            throw new ArgumentException(argument.GetType().Name);
        }

        /// <summary>
        /// Delegates to the selected descriptor and gives null when none is selected.
        /// </summary>
        public override string? ToString()
        {
            return Argument?.ToString();
        }
    }
}
