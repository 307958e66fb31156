using System.Text;

namespace Rebex.BuruSftp
{
    /// <summary>
    /// Quotes one argument for the POSIX shell that runs aliased commands (<c>/bin/sh -c</c>).
    /// </summary>
    public static class ShellQuoting
    {
        public static void AppendQuoted(string argument, StringBuilder result)
        {
            if (argument.Length != 0 && argument.All(c => char.IsAsciiLetterOrDigit(c) || "-_./,:=+@%".Contains(c)))
            {
                result.Append(argument);
                return;
            }
            result.Append('\'').Append(argument.Replace("'", "'\\''")).Append('\'');
        }
    }
}
