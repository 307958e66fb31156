using LiteDB;
using Rebex.SftpServer.Users;

namespace Rebex.SftpServer.Config
{
	/// <summary>
	/// Rights on a mapped folder: Read lists and downloads, Write changes existing files, Create adds files and
	/// folders, Delete removes and renames. Lower-case names are the FileZilla import's approximations.
	/// </summary>
	[Flags]
	public enum FileAccessRights
	{
		// Declaration order decides which of the equal-valued names ToString (and so inspect) prints.
		read = 1,
		write = 6,
		delete = 8,
		None = 0,
		Read = 1,
		Write = 2,
		Create = 4,
		Delete = 8,
		FullAccess = 15,
		Absolute = 15,
		OpAll = 15,
		All = 15,
	}
}

namespace Rebex.SftpServer.Config.RuntimeConfig
{
	/// <summary>
	/// Maps a virtual path of a user to a physical folder with access rights. The access string (--fset) is a
	/// comma-separated list of read, write, create and delete, or 'all' or 'none'; printed in that order.
	/// </summary>
	public class PathMapping : IUserPathMapping
	{
		public PathMapping() { }

		public PathMapping(string virtualPath, string physicalPath, FileAccessRights fileAccess)
		{
			VirtualPath = virtualPath;
			PhysicalPath = physicalPath;
			FileAccess = fileAccess;
		}

		public string VirtualPath { get; set; } = "/";
		public string PhysicalPath { get; set; } = "";
		public FileAccessRights FileAccess { get; set; }

		[BsonIgnore] public int FileAccessNum => (int)FileAccess;

		public static IComparer<string> PathComparer => StringComparer.Ordinal;

		public PathMapping GetPathMapping() => this;

		private static readonly FileAccessRights[] rightsInOrder = [FileAccessRights.Read, FileAccessRights.Write, FileAccessRights.Create, FileAccessRights.Delete];

		public static string SerializeFileAccessRights(FileAccessRights rights) => rights switch
		{
			FileAccessRights.All => "all",
			FileAccessRights.None => "none",
			_ => string.Join(",", rightsInOrder.Where(r => rights.HasFlag(r)).Select(r => r.ToString().ToLowerInvariant())),
		};

		public static FileAccessRights ToFileAccessRights(string access)
		{
			var names = access.Split(',', StringSplitOptions.TrimEntries);
			if (names.Length == 1 && names[0].ToLowerInvariant() is "all" or "none") return names[0].ToLowerInvariant() == "all" ? FileAccessRights.All : FileAccessRights.None;
			var rights = FileAccessRights.None;
			foreach (var name in names)
			{
				var right = rightsInOrder.FirstOrDefault(r => r.ToString().Equals(name, StringComparison.OrdinalIgnoreCase));
				if (right == FileAccessRights.None)
					throw new ArgumentException($"Invalid file access string '{access}': '{name}' is not one of read, write, create, delete (or use all / none alone).");
				if (rights.HasFlag(right)) throw new ArgumentException($"Invalid file access string '{access}': '{name}' is given twice.");
				rights |= right;
			}

			return rights;
		}

		public static FileAccessRights? ToFileAccessRightsOrThrow(string? access) => access == null ? null : ToFileAccessRights(access);
	}
}
