/*
 * Directory permission kinds from None at zero to AutoCreate at ten, marked with Flags.
 */
using System;

namespace Rebex.SftpServer.ConsoleApp.Filezilla
{
	[Flags]
	public enum FilezillaDirectoryPermission
	{
		None = 0,
		FileRead = 1,
		FileWrite = 2,
		FileDelete = 3,
		FileAppend = 4,
		DirCreate = 5,
		DirDelete = 6,
		DirList = 7,
		DirSubdirs = 8,
		IsHome = 9,
		AutoCreate = 10
	}
}
