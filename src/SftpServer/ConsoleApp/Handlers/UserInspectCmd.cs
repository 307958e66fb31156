using System.Reflection;
using JsonCons.JmesPath;
using Newtonsoft.Json.Linq;
using Rebex.SftpServer.Config;
using Rebex.SftpServer.Users;

namespace Rebex.SftpServer.ConsoleApp.Handlers;

/// <summary>
/// userInspect: Inspect user configuration
/// </summary>
#pragma warning disable CA1812
public static class UserInspectCmd
{
    public static string Run(UserConfig user, MsgHandler handler, string? jq = null)
    {
        // gather values from config
        var json = GetJsonDataFromConfig(user, handler).ToString();

        // return full data
        if (jq == null) return json;

        // shall we apply JMESPath query?
        try
        {
            return JsonUtils.JmesQuery(json, jq);
        }
        catch (JmesPathParseException e) // if the query wasn't a valid JMESPath
        {
            // try telling user where the issue occured and re-throw to let
            // default handler nicely display exception type and message
            var ce = ExceptionUtils.ToConsoleError(e, ConsoleErrorScope.Within);
            ExceptionUtils.WriteExceptionDetail(ce, $"Invalid JMESPath query: [s]{e.Message}[/][silver] -- see [s]https://jmespath.org/[/] for syntax[/]");

            // Rethrowing keeps the original exception type and message for the default handler
            // after the detail has been written.
            throw;
        }
    }

    /// <summary>
    /// Get json config schema used to specify required fields
    /// </summary>
    public static string SchemaJson()
    {
        // access json schema file
        var assembly = Assembly.GetExecutingAssembly();
        // Resource name is built from the namespace segments, so renaming these namespaces or
        // moving the schema file changes the name and the lookup fails.
        var resourceName = $"{nameof(Rebex)}.{nameof(SftpServer)}.{nameof(ConsoleApp)}.Handlers.user_inspect_schema.json";

        // The result is assumed to be non-null; a missing resource is not handled here.
        return EmbeddedResourceUtils.GetEmbeddedResource(assembly, resourceName)!;
    }

    /// <summary>
    /// Gather user config data into JObject that's ready for serialization
    /// </summary>
    private static JObject GetJsonDataFromConfig(UserConfig user, MsgHandler handler)
    {
        // authentication methods
        var auth = new JArray();

        // local password config
        dynamic localPswd = new JObject();
        localPswd.type = "localPassword";
        // Local password counts as enabled only when the password mode is Local; otherwise it is
        // reported as disabled, so at most one of the two password entries shows the configured
        // mode.
        localPswd.enabled = (user.PasswordMode == PasswordAuthMode.Local ? user.PasswordAuth : AuthenticationMode.Disabled).ToString().JCamelCase();
        localPswd.passwordSet = user.PasswordHash != null;
        localPswd.hashAlgorithm = user.PasswordHash?.Algorithm.ToString();
        auth.Add(localPswd);

        // system password config
        dynamic sysPswd = new JObject();
        sysPswd.type = "systemPassword";
        // Mirror of the local entry: system password takes the configured mode only when the
        // password mode is not Local.
        sysPswd.enabled = (user.PasswordMode == PasswordAuthMode.Local ? AuthenticationMode.Disabled : user.PasswordAuth).ToString().JCamelCase();
        // When the mode is Local, System is printed so this entry still carries a system mode
        // while it is disabled.
        sysPswd.mode = (user.PasswordMode == PasswordAuthMode.Local ? PasswordAuthMode.System : user.PasswordMode).ToString().JCamelCase();
        sysPswd.account = user.WindowsAccount;
        auth.Add(sysPswd);

        // whole pubkey config, including keys[] array
        dynamic pubkey = new JObject();
        pubkey.type = "publicKey";
        pubkey.enabled = (user.PubkeyAuthAllowed ? user.PubkeyAuth : AuthenticationMode.Disabled).ToString().JCamelCase();
        pubkey.keys = new JArray();

        // public local key(s)
        foreach (var key in user.PublicLocalKeys)
        {
            dynamic keyObj = new JObject();
            keyObj.algorithm = key.Algorithm;
            keyObj.comment = key.Comment;
            keyObj.fingerprint = key.GetFingerprint(true);
            keyObj.key = key.GetBase64Parameter();

            pubkey.keys.Add(keyObj);
        }

        auth.Add(pubkey);

        // impersonation config
        dynamic impersonation = new JObject();
        impersonation.enabled = user.ImpersonationEnabled;
        impersonation.account = user.WindowsAccount;

        // mapping config
        var paths = new JArray();
        foreach (RuntimeConfig.PathMapping path in user.PathMappings)
        {
            dynamic pathObj = new JObject();
            pathObj.@virtual = path.VirtualPath;
            pathObj.physical = path.PhysicalPath;
            // The numeric access value is emitted next to the named array, so queries can use
            // either form.
            pathObj.access = path.FileAccessNum;
            pathObj.accessArray = FileAccessRightsToJArray(path.FileAccess);

            paths.Add(pathObj);
        }

        // shell config
        dynamic shell = new JObject();
        shell.type = user.ShellConfig.ShellType?.ToString().JCamelCase();
        shell.home = user.ShellConfig.HomeDir;
        shell.shellPath = user.ShellConfig.ShellPath;

        // lockout info
        // reason for null -- when account isn't currently locked
        dynamic lockout = new JObject();
        var status = handler.GetLockoutInfo(user.Username);
        // No lockout info means the account is not locked, so the property is set to JSON null
        // rather than left out, keeping the output shape fixed for queries.
        if (status == null) lockout.lockout = JValue.CreateNull();
        else
        {
            dynamic lockoutObj = new JObject();
            if (status.UnlockTime == null) lockoutObj.until = JValue.CreateNull();
            else lockoutObj.until = status.UnlockTime.Value.ToString("s");
            lockoutObj.reason = status.LockoutReason.ToString().JCamelCase();

            lockout.lockout = lockoutObj;
        }

        // add user config into the object
        dynamic userCfg = new JObject();
        userCfg.username = user.Username;
        // Property names here form the output contract described by the embedded schema and used
        // by JMESPath queries; renaming any of them breaks both.
        userCfg.ftp = user.FtpEnabled;
        userCfg.note = user.CustomNote;     // CustomNote can be null that equals JSON's null
        userCfg.auth = auth;
        userCfg.impersonation = impersonation;

        // JsonProperty need to be present even if KeyValuePair array is empty
        userCfg.paths = paths;
        userCfg.shell = shell;
        userCfg.loginStatus = lockout;

        return userCfg;
    }

    /// <summary>
    /// Convert FileAccessRights flag to a JArray of lower-case file access names
    /// </summary>
    internal static JArray FileAccessRightsToJArray(FileAccessRights fal)
    {
        var list = new JArray();

        // user specified all rights
        if (fal.HasFlag(FileAccessRights.OpAll)) AddTokenByFlag(FileAccessRights.OpAll);

        // we're dealing with specific subset of flags, none of them being OpAll
        else
        {
            AddTokenByFlag(FileAccessRights.Create);
            AddTokenByFlag(FileAccessRights.Read);
            AddTokenByFlag(FileAccessRights.Write);
            AddTokenByFlag(FileAccessRights.Delete);
        }

        return list;

        // HasFlag is true when every bit of the given flag is set, so each right appears at most
        // once, and in the fixed order create, read, write, delete.
        void AddTokenByFlag(FileAccessRights flag)
        {
            if (fal.HasFlag(flag)) list.Add(flag.ToString().ToLowerInvariant());
        }
    }
}
