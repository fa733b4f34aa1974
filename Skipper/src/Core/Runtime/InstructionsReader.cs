/*
 * Parses the text form of instructions into Instruction trees. Each instruction is written
 * name(args). ReadInstruction cuts out the name and the argument text, and ReadArguments splits
 * that text into typed arguments by first character: '#' is a color, '[' a range, a quote a text,
 * binding or icon, a digit a number, and anything else a keyword. The index is passed by ref so
 * each reader leaves it just past what it consumed. ReadInstructions uses that index to link ';'
 * chains and start new roots.
 */
using Splat;

namespace Skipper.Core.Runtime;

public partial class InstructionsReader
{
    private const char stringLiteral = '\'';
    private const char rangeStartLiteral = '[';
    private const char rangeEndLiteral = ']';
    private const char rangeSeparator = ';';
    private const char colorStart = '#';
    public bool EnableLog { get; set; }
    /// <summary>
    /// Reads top-level instructions. Text after ';' is attached as Next of the instruction before
    /// it, so ';' extends the chain. Whitespace separates roots.
    /// </summary>
    public IEnumerable<Instruction> ReadInstructions(Span<char> instructions)
    {
        if (instructions.Length == 0)
            return Array.Empty<Instruction>();
        int index = 0;
        List<Instruction> roots = new();

        var root = ReadInstruction(instructions, ref index);
        roots.Add(root);
        // For a(1);b(2) c(3), a becomes a root and b becomes a.Next. The space is then skipped,
        // and c starts a second root.
        while (index < instructions.Length - 1 && root is not null)
        {
            // last tracks the chain's tail, so each further ';' appends after the previous link
            // rather than replacing it.
            var last = root;
            while (  index < instructions.Length-1 && instructions[index]==';')
            {
                index++;
                last = last.Next = ReadInstruction(instructions, ref index);
            }
            while ( index < instructions.Length - 1 && Char.IsWhiteSpace(instructions[index])){
            index++;
            }

            if ( index < instructions.Length - 1)
            {
                root = ReadInstruction(instructions, ref index);
                if(root is not null) roots.Add( root );
            }
        }

        return roots;


    }

    private Instruction ReadInstruction(Span<char> instructions, ref int index)
    {

        Span<char> content = instructions[index..];

        // The first ')' after the index closes the argument list.
        int argumentsStart = content.IndexOf('(');

        int argumentsEnd = content.IndexOf(')');



        string name = new string(content[0..argumentsStart]);

        Instruction instruction = new Instruction() { Name = name };
        
        try
        {
            instruction.Arguments = ReadArguments(content[(argumentsStart+1)..argumentsEnd]);
        }
        catch(Exception ex)
        {
            int line = CountLinesFromStart(instructions, index);
            // Wraps any argument error with the instruction name and the position from
            // CountLinesFromStart, keeping the original as the inner exception.
            throw new Exception($"Error reading instruction '{name}' at line {line}: {ex.Message}" , ex);
        }

        
        // Positions are relative to the remaining text, so this moves the index just past ')'; for
        // a(1) at index 0, ')' is at 3 and the index becomes 4.
        index += argumentsEnd + 1;
        return instruction;

    }

    

    /// <summary>
    /// Returns the position of ch; when ch is not found, it returns the span length or -1, as
    /// returnEndIfNotFound chooses.
    /// </summary>
    private int FindNext(char ch, Span<char> arguments, int index, bool returnEndIfNotFound)
    {
        for (int end = index; end < arguments.Length - 1; end++)
        {
            if (arguments[end] == ch)
            {
                return end;
            }
            
        }
        return returnEndIfNotFound ? arguments.Length : -1;
    }

    /// <summary>
    /// Finds the closing quote, skipping each doubled quote. With ab''c' starting at a, the length
    /// is 5.
    /// </summary>
    private int GetStringLength(Span<char> argument, int index)
    {
        var previous = ' ';
        for (int i = index; i < argument.Length; i++)
        {
            var c = argument[i];
            // A quote closes the string only if it neither follows nor precedes another quote.
            if (c == stringLiteral && previous != stringLiteral && (i + 1 == argument.Length || argument[i + 1] != stringLiteral))
                return i - index;

            // The second quote of a pair escapes nothing after it.
            previous = c == stringLiteral && previous == stringLiteral ? ' ' : c;
        }
        // With no closing quote, the rest of the span is taken as the string.
        return argument.Length - index;
    }

    private void Log( string text)
    {
        if(EnableLog)Locator.Current.GetService<Skipper.Interfaces.ILog>().LogDebug( text );
    }
   

    private Argument[] ReadArguments(Span<char> arguments)
    {
        var list = new List<Argument>(10);

        for (int i = 0; i < arguments.Length; i++)
        {
            var c = arguments[i];

            switch (c)
            {

                case '#':

                    // The color runs to the next space or the end with '#' kept, so #FF0000 is
                    // stored as #FF0000.
                    int nextColor=this.FindNext(' ',arguments,i,true);

                    string colorHex = new string(arguments.Slice(i,nextColor-i));
                    list.Add(new Color() {  HexColor = colorHex });
                    // Leaving i on the space lets the loop's i++ step over it.
                    i = nextColor;
                    break;
                case '[':
                    int nextRange = this.FindNext(']', arguments, i,true);
                    //[1;3]
                    Log($"{nextRange}, {i}, {arguments.Length}");
                    
                    // FindNext does not scan the last character, so a ']' there gives the length;
                    // for [1;3] the slice holds "1;3" either way.
                    string rangeValue = new string(arguments.Slice(i+1, Math.Min(nextRange, arguments.Length-1)-i-1));
                    // Text before the first ';' is the minimum and text after it the maximum. Both
                    // are parsed with invariant culture, so '.' is the decimal point; [1.5;3]
                    // gives 1.5 and 3.
                    int separator = rangeValue.IndexOf(';');
                    double minVal = double.Parse(rangeValue.Substring(0, separator).Trim(), System.Globalization.CultureInfo.InvariantCulture);
                    double maxVal = double.Parse(rangeValue.Substring(separator + 1).Trim(), System.Globalization.CultureInfo.InvariantCulture);
                    list.Add(new Range() { Minimum = minVal, Maximum = maxVal });
                    // Past the ']', onto the space before the next argument.
                    i = nextRange + 1;
                    break;
                case '\'':
                    int length = GetStringLength(arguments, i + 1);
                    // Doubled quotes become single quotes after the length is taken, so 'it''s'
                    // yields it's.
                    var value = new string(arguments.Slice(i + 1, length)).Replace("''", "'");

                    // The $Binding prefix stays in Path, while for icons the "$Icon " prefix and
                    // its space are removed.
                    if (value.StartsWith("$Binding"))
                    {
                        list.Add(new Binding() { Path = value });
                    }
                    else if (value.StartsWith("$Icon"))
                    {
                        list.Add(new Icon() { Value = value.Substring("$Icon ".Length) });
                    }
                    else
                        list.Add(new Text() { Value = value });
                    // Skips the body and both quotes. For 'ab' starting at 0, i becomes 4, the
                    // space after the closing quote, and the loop's i++ moves past it.
                    i += length + 2;
                    break;
                default:

                    // A number must start with a digit; a leading '-' falls through to the keyword
                    // branch.
                    if (Char.IsNumber(c))
                    {
                        int numberEnd=FindNext(' ', arguments, i, false);
                        string number = new string(numberEnd!=-1 ?arguments.Slice(i, numberEnd-i+1): arguments.Slice(i));

                        // Text that fails to parse adds nothing, so that argument is dropped and
                        // the later positions shift down.
                        if (Double.TryParse(number, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double val))
                            list.Add(new Number() { Value = val });
                        
                        i = numberEnd  != -1 ? numberEnd : arguments.Length;
                        break;
                    }


                    // A keyword runs to the next space or the end, such as Equals in 'x' Equals 5.
                    int keywordEnd=FindNext(' ', arguments, i, true);
                    list.Add(new Keyword() { Name = new string(arguments.Slice(i, keywordEnd - i)) });
                    
                    i = keywordEnd;

                    break;
            }
        }

        return list.ToArray();
    }

}
