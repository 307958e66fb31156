/*
 * Reads an alias file, resolved against the application root, into a dictionary of ALIAS=COMMAND
 * lines. It throws if the file is missing and skips blank lines, comments and malformed lines.
 */
using Serilog;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System;

namespace Rebex.BuruSftp
{
    public static class ShellAliasesLoader
    {
        public static IDictionary<string, string> LoadFrom(string? filename)
        {
            filename = PathHelper.ResolvePathFromAppRoot(filename, null);

            if (!File.Exists(filename))
            {
                throw Oops.Hey(
                    new FileNotFoundException("SSH aliases file does not exist."),
                    "SSH aliases file {Filename:l} does not exist. Create the aliases file or disable SSH shell aliases in {ConfigFile:l}.",
                    filename, "config.yaml"
                );
            }

            var aliases = File.ReadAllLines(filename)
                .Select(SplitLine)
                .Where(e => e.Alias is not null)
                // An alias defined again on a later line takes that line's command.
                .GroupBy(e => e.Alias)
                .ToDictionary(g => g.Key, g => g.Last().Command);

            return aliases!;

            static (string? Alias, string? Command) SplitLine(string line)
            {
                var lineString = line?.Trim() ?? throw new ArgumentNullException(nameof(line));
                // Lines are trimmed first, so indented comments are skipped as well.
                if (lineString == "" || lineString.StartsWith("#"))
                    return (null, null);

                var separator = lineString.IndexOf("=", StringComparison.InvariantCulture);
                // A line with no = or starting with = has no alias name, so it is logged and
                // dropped.
                if (separator <= 0)
                {
                    Log.Error("Invalid ssh shell alias: {Line}. Expected format: ALIAS=COMMAND [ARG1 [ARG2 ...]]", lineString);
                    return (null, null);
                }

                // Only the first = splits the line, so the command may itself contain =. For
                // example, a=b=c gives alias a and command b=c, and spaces before the = stay in
                // the alias.
                var alias = lineString.Substring(0, separator);
                var command = lineString.Substring(separator + 1);
                return (alias, command);
            }
        }
    }
}
