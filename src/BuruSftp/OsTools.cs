/*
 * Expands a shell-like command template, where args[0] is the command itself. $0 to $9 insert one
 * argument, and $@ and $* insert the remaining arguments joined by spaces. The same references
 * wrapped in double quotes insert text quoted through ShellQuoting.
 */
using System.Linq;
using System.Text;

namespace Rebex.BuruSftp
{
    public class OsTools
    {
        public static string ApplyArguments(string template, string[] args)
        {
            var result = new StringBuilder();
            for (int i = 0; i < template.Length; i++)
            {
                char current = template[i];
                bool isLast = i == template.Length - 1;

                // The final character is always copied literally, so a trailing backslash, quote
                // or dollar never reads past the end of the template.
                if (isLast || (current != '\\' && current != '"' && current != '$'))
                {
                    result.Append(current);
                    continue;
                }

                switch (current)
                {
                    case '\\':
                        char escaped = template[++i];
                        // A backslash escapes only a quote, a dollar or another backslash. Before
                        // any other character the backslash is kept, so \n stays \n.
                        if (escaped != '"' && escaped != '$' && escaped != '\\')
                            result.Append('\\');
                        result.Append(escaped);
                        break;

                    case '"':
                        // The quoted form takes exactly four characters: quote, dollar, one
                        // reference character, quote. For example, "$1" with args [cmd, x] appends
                        // x through ShellQuoting and skips the remaining three characters.
                        if (template.Length - i < 4 || template[i + 1] != '$' || template[i + 3] != '"')
                        {
                            result.Append(current);
                            break;
                        }

                        char quotedReference = template[i + 2];
                        if (quotedReference >= '0' && quotedReference <= '9')
                        {
                            int index = quotedReference - '0';
                            // A reference beyond the argument count inserts nothing, but its
                            // characters are still consumed.
                            if (index < args.Length)
                                ShellQuoting.AppendQuoted(args[index], result);
                            i += 3;
                        }
                        else if (quotedReference == '@')
                        {
                            // "$@" quotes each argument after the command separately, while "$*"
                            // below quotes them all as one joined string.
                            for (int argIndex = 1; argIndex < args.Length; argIndex++)
                            {
                                if (argIndex > 1)
                                    result.Append(' ');
                                ShellQuoting.AppendQuoted(args[argIndex], result);
                            }
                            i += 3;
                        }
                        else if (quotedReference == '*')
                        {
                            ShellQuoting.AppendQuoted(string.Join(' ', args.Skip(1)), result);
                            i += 3;
                        }
                        else
                        {
                            // An unrecognised reference emits only the opening quote, and the
                            // characters after it are handled on later iterations.
                            result.Append('"');
                        }
                        break;

                    case '$':
                        char reference = template[i + 1];
                        if (reference >= '0' && reference <= '9')
                        {
                            int index = reference - '0';
                            if (index < args.Length)
                                result.Append(args[index]);
                            i++;
                        }
                        else if (reference == '@' || reference == '*')
                        {
                            result.Append(string.Join(' ', args.Skip(1)));
                            i++;
                        }
                        else
                        {
                            result.Append('$');
                        }
                        break;
                }
            }
            return result.ToString();
        }
    }
}
