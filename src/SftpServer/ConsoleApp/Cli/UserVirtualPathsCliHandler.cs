/*
 * Provides the command-line operations on a user's virtual-to-physical path mappings: add, modify,
 * remove and list. Each operation loads the user through IUserManager, edits the user's PathMap
 * and saves the whole user record back with SetUserItem. Adding or changing a mapping first asks
 * the file server, when one is available from the injected factory, to ensure the physical path
 * allows the requested access. Listing writes either CSV or an aligned, markup-escaped text
 * layout.
 */
using Rebex.SftpServer.Config.RuntimeConfig;
using Rebex.SftpServer.Users;
using Spectre.Console;
#nullable enable

namespace Rebex.SftpServer.ConsoleApp.Cli
{
    /// <summary>
    ///     Handles CLI commands related to user virtual paths and their physical mappings.
    /// </summary>
    public class UserVirtualPathsCliHandler
    {
        private readonly IUserManager _userManager;
        /// <summary>
        /// Called on every access check, so the file server manager is fetched at that moment
        /// rather than at construction.
        /// </summary>
        private readonly Func<IFileServicesOverview> _fileServiceFactory;

        /// <summary>
        ///     Create new instance.
        /// </summary>
        /// <exception cref="ArgumentNullException">Any of the arguments is null.</exception>
        public UserVirtualPathsCliHandler(IUserManager userManager, Func<IFileServicesOverview> fServicesOverview)
        {
            _userManager = userManager ?? throw new ArgumentNullException(nameof(userManager));
            _fileServiceFactory = fServicesOverview ?? throw new ArgumentNullException(nameof(fServicesOverview));
        }

        /// <summary>
        ///     Removes local path mapping of specific username/virtual path combo.
        /// </summary>
        public void RemovePath(string username, string virtualPath)
        {
            var userRc = GetUserOrThrow(username);

            // SingleOrDefault returns null when no mapping matches and throws if more than one
            // mapping has this virtual path.
            var map = userRc.PathMap.SingleOrDefault(x => x.VirtualPath == virtualPath);
            if (map == null)
            {
                StdOut.Instance.MarkupLine("Path mapping for virtual path [s]" + virtualPath.EscapeMarkup() + "[/] was not found");
                return;
            }

            // SetWithout builds a new collection without the mapping. Failing here means the
            // mapping just found could not be removed, which is treated as an invalid state.
            if (!userRc.PathMap.SetWithout(map, out var newVirtualPaths)) throw new InvalidOperationException();

            userRc.PathMap = newVirtualPaths;
            // The shortened map is assigned to the user and then the whole user record is saved.
            _userManager.SetUserItem(userRc);
            StdOut.Instance.MarkupLine("Path mapping for virtual path [s]" + virtualPath.EscapeMarkup() + "[/] was removed");
        }

        /// <summary>
        ///     List all paths registered for user.
        /// </summary>
        public void ListVirtualPaths(string? username, PahListOutputFormat format)
        {
            if (username == null)
            {
                // list for all users
                ListVirtualPaths(_userManager.ListAllUsers(), format);
                return;
            }

            var userRc = GetUserOrThrow(username);

            ListVirtualPaths(new[] { userRc }, format);
        }

        /// <summary>
        ///     List all paths registered for specific users.
        /// </summary>
        public void ListVirtualPaths(IReadOnlyCollection<UserRuntimeConfig> users, PahListOutputFormat format)
        {
            // Only users with at least one mapping count toward the username column width. Casting
            // to int? makes Max return null on an empty sequence, giving 0. Example: "al" with
            // paths and "bob123" without gives width 2.
            var maxUserNameLength = users.Where(x => x.PathMap.Count > 0).Max(x => (int?)x.Username.Length) ?? 0;

            // Width of the longest virtual path across all users. Example: "/a" and "/data" give
            // 5, so "/a" is padded to five characters.
            var maxVirtualPathLength = users.Count == 0 ? 0 : users.SelectMany(x => x.PathMap).Max(x => (int?)x.VirtualPath.Length) ?? 0;

            switch (format)
            {
                case PahListOutputFormat.Csv:
                    AnsiConsole.WriteLine("username,virtual,physical,access,accessAttrs");
                    foreach (var user in users)
                    foreach (var path in user.PathMap)
                        AnsiConsole.WriteLine(CsvUtil.ToCsvLine(new[] { user.Username, path.VirtualPath, path.PhysicalPath, path.FileAccessNum.ToString(), PathMapping.SerializeFileAccessRights(path.FileAccess) }));
                    break;
                case PahListOutputFormat.Legacy:
                    foreach (var user in users)
                    foreach (var path in user.PathMap)
                        StdOut.Instance.MarkupLine($"[s]{(user.Username + ":").PadRight(maxUserNameLength + 1).EscapeMarkup()}[/] [s]{path.VirtualPath.PadRight(maxVirtualPathLength).EscapeMarkup()}[/] => [s]{path.PhysicalPath.EscapeMarkup()}[/]");
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(format), format, null);
            }
        }

        private void EnsurePhysicalPathExistsAndIsWritable(string physicalPath, FileAccessRights rights)
        {
            // When the factory yields no FileServerManager of this concrete type, the access check
            // is skipped.
            if (_fileServiceFactory().FileServerManager is not FileServerManager mgr) return;
            FileSystemUtil.EnsureFileServerHasAccessRights(mgr.FileServer, physicalPath, rights);
        }

        /// <summary>
        ///     Add & modify path for CLI.
        /// </summary>
        public void AddOrModifyPath(PathCliOptions options)
        {
            // The access string is parsed first, so an invalid string throws before any user
            // lookup or change. Force is passed through as skipIfModified.
            var specifiedAccessRights = PathMapping.ToFileAccessRightsOrThrow(options.SetFileAccessString);

            AddOrModifyPath(options.Username, options.VirtualPath, options.PhysicalPath, specifiedAccessRights, options.Force);
        }

        /// <summary>
        ///     Adds new or modifies existing path. Physical path must be specified. Virtual path might be specified.
        /// </summary>
        public void AddOrModifyPath(string username, string virtualPath, string? physicalPath, FileAccessRights? accessRights, bool skipIfModified)
        {
            physicalPath = FileSystemUtil.ResolvePath(physicalPath);
            var userRc = GetUserOrThrow(username);

            // Throws if the user has duplicate entries for this virtual path.
            var existingVirtPath = userRc.PathMap.SingleOrDefault(x => x.VirtualPath == virtualPath);

            if (existingVirtPath == null)
            {
                // add
                if (physicalPath == null) throw new ArgumentNullException(nameof(physicalPath)).Msg("Physical path is required when adding new path");

                // New mappings get full access unless explicit rights were given.
                existingVirtPath = new PathMapping(virtualPath, physicalPath, FileAccessRights.All) { FileAccess = accessRights ?? FileAccessRights.All };

                // The access check runs before the mapping is added and saved.
                EnsurePhysicalPathExistsAndIsWritable(physicalPath, existingVirtPath.FileAccess);

                userRc.PathMap = userRc.PathMap.Add(existingVirtPath);

                _userManager.SetUserItem(userRc);

                StdOut.Instance.MarkupLine($"Path [s]{virtualPath.EscapeMarkup()}[/] => [s]{physicalPath.EscapeMarkup()}[/] set for user [s]{userRc.Username.EscapeMarkup()}[/].");
            }
            else if (physicalPath != null)
            {
                // update
                if (!skipIfModified) throw new InvalidOperationException($"Unable to add path mapping for user [s]{username.EscapeMarkup()}[/]: Path mapping already exists ([s]{existingVirtPath.VirtualPath.EscapeMarkup()}[/] => [s]{existingVirtPath.PhysicalPath.EscapeMarkup()}[/])");

                // Omitted rights reset the mapping to full access rather than keeping its old
                // rights. The mapping object is changed in place and only saved after the access
                // check.
                existingVirtPath.FileAccess = accessRights ?? FileAccessRights.All;

                existingVirtPath.PhysicalPath = physicalPath;

                EnsurePhysicalPathExistsAndIsWritable(physicalPath, existingVirtPath.FileAccess);

                _userManager.SetUserItem(userRc);

                StdOut.Instance.MarkupLine($"Path [s]{virtualPath.EscapeMarkup()}[/] => [s]{physicalPath.EscapeMarkup()}[/] updated for user [s]{userRc.Username.EscapeMarkup()}[/].");
            }
            else if (accessRights == null)
            {
                StdOut.Instance.MarkupLine("No changes done to user path mapping.");
                return;
            }
            else
            {
                existingVirtPath.FileAccess = accessRights.Value;

                // Only the rights changed, so the existing physical path is checked against the
                // new rights.
                EnsurePhysicalPathExistsAndIsWritable(existingVirtPath.PhysicalPath, existingVirtPath.FileAccess);

                _userManager.SetUserItem(userRc);

                StdOut.Instance.MarkupLine($"Updated access to path [s]{existingVirtPath.VirtualPath.EscapeMarkup()}[/] => [s]{existingVirtPath.PhysicalPath.EscapeMarkup()}[/] for user [s]{userRc.Username.EscapeMarkup()}[/]");
            }
        }

        private UserRuntimeConfig GetUserOrThrow(string username)
        {
            // The out value is returned only after a successful lookup, since the helper is called
            // for a missing user.
            if (!_userManager.TryGetUserByName(username, out var value)) BuruSftpExceptions.ThrowUserNotFound(username);
            return value;
        }
    }
}
