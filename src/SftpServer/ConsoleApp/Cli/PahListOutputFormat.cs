/*
 * Output formats for a list command: Legacy or Csv.
 */
using System.Reflection;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	[Obfuscation]
	public enum PahListOutputFormat
	{
		Legacy,
		Csv
	}
}
