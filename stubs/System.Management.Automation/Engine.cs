// Stand-in for Windows PowerShell (System.Management.Automation): reads the one-line commands the
// project builds (Verb-Noun -Param value -Switch, '...', "..." and bare values, (command) as an
// argument, (command).Property, and a pipeline |), binds the arguments and runs the commands.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace System.Management.Automation
{
    /// <summary>One command as it runs: its named arguments and its pipeline input.</summary>
    internal sealed class CommandCall
    {
        internal readonly Dictionary<string, object> Named = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal List<PSObject> Input;

        internal bool Has(string name)
        {
            return Named.ContainsKey(name);
        }

        /// <summary>The argument's text; null when it was not given.</summary>
        internal string this[string name]
        {
            get
            {
                object value;
                if (!Named.TryGetValue(name, out value)) return null;
                List<PSObject> objects = value as List<PSObject>;
                return objects == null ? value.ToString() : string.Join(",", objects);
            }
        }

        /// <summary>The objects given to the parameter, or else the pipeline input.</summary>
        internal List<PSObject> Objects(string name)
        {
            object value;
            if (!Named.TryGetValue(name, out value)) return Input ?? new List<PSObject>();
            List<PSObject> objects = value as List<PSObject>;
            if (objects == null || objects.Count == 0)
            {
                throw new ArgumentException(string.Format("Cannot validate argument on parameter '{0}'. The argument is null or empty.", name));
            }
            return objects;
        }
    }

    internal delegate IEnumerable<PSObject> Cmdlet(CommandCall call);

    internal static partial class Engine
    {
        private sealed class Parameter { internal string Name; }

        /// <summary>A command with its arguments, or a parenthesised pipeline with an optional member.</summary>
        private sealed class Stage
        {
            internal string Command;
            internal readonly List<object> Args = new List<object>();
            internal List<Stage> Pipeline;
            internal string Member;
        }

        private const string SingleQuotes = "'\u2018\u2019\u201A\u201B";
        private const string DoubleQuotes = "\"\u201C\u201D\u201E";

        /// <summary>Command name to its parameter list ("A,B,Switch!") and body.</summary>
        private static readonly Dictionary<string, KeyValuePair<string[], Cmdlet>> commands = new Dictionary<string, KeyValuePair<string[], Cmdlet>>(StringComparer.OrdinalIgnoreCase);

        private static void Add(string name, string parameters, Cmdlet body)
        {
            commands.Add(name, new KeyValuePair<string[], Cmdlet>(parameters.Split(','), body));
        }

        internal static List<PSObject> Run(string script, Collection<ErrorRecord> errors)
        {
            try
            {
                int pos = 0;
                List<Stage> pipeline = ParsePipeline(script, ref pos);
                if (pos < script.Length)
                {
                    throw new FormatException(string.Format("Unexpected token '{0}' in expression or statement.", script.Substring(pos)));
                }
                return RunPipeline(pipeline, errors);
            }
            catch (Exception e)
            {
                errors.Add(new ErrorRecord(e, "ParseException", ErrorCategory.NotSpecified, script));
                return new List<PSObject>();
            }
        }

        private static List<PSObject> RunPipeline(List<Stage> pipeline, Collection<ErrorRecord> errors)
        {
            List<PSObject> input = null;
            foreach (Stage stage in pipeline)
            {
                // A stage that outputs nothing ends the pipeline here, so later commands never
                // run; real PowerShell still runs them with no input, so a command that yields
                // output without input gives none in this stub.
                if (input != null && input.Count == 0)
                {
                    return input;
                }
                input = stage.Command == null ? Evaluate(stage, errors) : Invoke(stage, input, errors);
            }
            return input;
        }

        /// <summary>(pipeline) or (pipeline).Member: the member's values, arrays unrolled.</summary>
        private static List<PSObject> Evaluate(Stage expression, Collection<ErrorRecord> errors)
        {
            List<PSObject> output = RunPipeline(expression.Pipeline, errors);
            if (expression.Member == null) return output;
            List<PSObject> values = new List<PSObject>();
            foreach (PSObject o in output)
            {
                object value = o[expression.Member];
                IEnumerable items = value is string ? null : value as IEnumerable;
                foreach (object item in items != null ? items.Cast<object>() : new[] { value })
                {
                    if (item != null) values.Add(item as PSObject ?? new PSObject(item));
                }
            }
            return values;
        }

        private static List<PSObject> Invoke(Stage stage, List<PSObject> input, Collection<ErrorRecord> errors)
        {
            try
            {
                KeyValuePair<string[], Cmdlet> command;
                if (!commands.TryGetValue(stage.Command, out command))
                {
                    throw new InvalidOperationException(string.Format("The term '{0}' is not recognized as the name of a cmdlet, function, script file, or operable program.", stage.Command));
                }
                CommandCall call = new CommandCall { Input = input };
                for (int i = 0; i < stage.Args.Count; i++)
                {
                    Parameter parameter = stage.Args[i] as Parameter;
                    if (parameter == null)
                    {
                        // Every argument must follow a named parameter; real PowerShell would bind
                        // a bare value to a positional parameter instead of failing.
                        throw new ArgumentException(string.Format("A positional parameter cannot be found that accepts argument '{0}'.", stage.Args[i]));
                    }
                    // A parameter must be named in full (case aside); real PowerShell also accepts
                    // any unambiguous prefix of a parameter name.
                    string name = command.Key.FirstOrDefault(p => p.TrimEnd('!').Equals(parameter.Name, StringComparison.OrdinalIgnoreCase));
                    if (name == null)
                    {
                        throw new ArgumentException(string.Format("A parameter cannot be found that matches parameter name '{0}'.", parameter.Name));
                    }
                    if (name.EndsWith("!"))
                    {
                        // A switch is always set to true: the -Switch:$false form is read as one
                        // word, so its name fails the lookup above, while real PowerShell accepts
                        // it.
                        call.Named[parameter.Name] = true;
                        continue;
                    }
                    if (++i == stage.Args.Count || stage.Args[i] is Parameter)
                    {
                        throw new ArgumentException(string.Format("Missing an argument for parameter '{0}'.", parameter.Name));
                    }
                    Stage expression = stage.Args[i] as Stage;
                    call.Named[parameter.Name] = expression == null ? stage.Args[i] : Evaluate(expression, errors);
                }
                return command.Value(call).ToList();
            }
            catch (Exception e)
            {
                errors.Add(new ErrorRecord(e, stage.Command, ErrorCategory.NotSpecified, null));
                return new List<PSObject>();
            }
        }

        private static List<Stage> ParsePipeline(string text, ref int pos)
        {
            List<Stage> pipeline = new List<Stage>();
            while (true)
            {
                SkipBlanks(text, ref pos);
                Stage stage;
                if (pos < text.Length && text[pos] == '(')
                {
                    stage = ParseExpression(text, ref pos);
                }
                else
                {
                    stage = new Stage { Command = ReadWord(text, ref pos) };
                    if (stage.Command.Length == 0) throw new FormatException("An empty pipe element is not allowed.");
                    for (SkipBlanks(text, ref pos); pos < text.Length && text[pos] != '|' && text[pos] != ')'; SkipBlanks(text, ref pos))
                    {
                        stage.Args.Add(ParseArgument(text, ref pos));
                    }
                }
                pipeline.Add(stage);
                SkipBlanks(text, ref pos);
                if (pos == text.Length || text[pos] != '|') return pipeline;
                pos++;
            }
        }

        private static Stage ParseExpression(string text, ref int pos)
        {
            pos++;
            Stage expression = new Stage { Pipeline = ParsePipeline(text, ref pos) };
            if (pos >= text.Length || text[pos] != ')') throw new FormatException("Missing closing ')' in expression.");
            pos++;
            if (pos + 1 < text.Length && text[pos] == '.' && char.IsLetter(text[pos + 1]))
            {
                pos++;
                expression.Member = ReadWord(text, ref pos, true);
            }
            return expression;
        }

        private static object ParseArgument(string text, ref int pos)
        {
            char c = text[pos];
            if (c == '-' && pos + 1 < text.Length && char.IsLetter(text[pos + 1]))
            {
                pos++;
                return new Parameter { Name = ReadWord(text, ref pos) };
            }
            if (c == '(') return ParseExpression(text, ref pos);
            // A bare word stays a string: $variables are not expanded and numbers are not
            // converted, unlike in real PowerShell.
            if (SingleQuotes.IndexOf(c) < 0 && DoubleQuotes.IndexOf(c) < 0) return ReadWord(text, ref pos);
            string quotes = SingleQuotes.IndexOf(c) >= 0 ? SingleQuotes : DoubleQuotes;
            System.Text.StringBuilder value = new System.Text.StringBuilder();
            for (pos++; ; pos++)
            {
                if (pos >= text.Length) throw new FormatException("The string is missing the terminator: " + c + ".");
                char d = text[pos];
                // In a double-quoted string a backtick just keeps the next character, so `n gives
                // n rather than a newline as in real PowerShell, and $variables are not expanded.
                if (quotes == DoubleQuotes && d == '`' && pos + 1 < text.Length)
                {
                    value.Append(text[++pos]);
                }
                else if (quotes.IndexOf(d) < 0)
                {
                    value.Append(d);
                }
                else if (pos + 1 < text.Length && quotes.IndexOf(text[pos + 1]) >= 0)
                {
                    value.Append(d);
                    pos++;
                }
                else
                {
                    pos++;
                    return value.ToString();
                }
            }
        }

        /// <summary>A bare word: up to a blank, a parenthesis or a pipe (a member name: letters and digits).</summary>
        private static string ReadWord(string text, ref int pos, bool member = false)
        {
            int start = pos;
            while (pos < text.Length && (member ? char.IsLetterOrDigit(text[pos]) || text[pos] == '_' : !char.IsWhiteSpace(text[pos]) && "()|".IndexOf(text[pos]) < 0))
            {
                pos++;
            }
            return text.Substring(start, pos - start);
        }

        private static void SkipBlanks(string text, ref int pos)
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
        }
    }
}
