namespace Rebex.SftpServer.Config;

using System.Net;
using System.Runtime.Serialization;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

/// <summary>
/// Reads config.yaml. Errors are YamlExceptions that carry the line and the cause.
/// </summary>
public static class KeyValueBasedConfig
{
    /// <param name="acceptDefaults">Fill settings the file leaves out with their defaults.</param>
    public static BuruSftpConfiguration Parse(string yaml, bool acceptDefaults)
    {
        var config = Deserialize<BuruSftpConfiguration>(yaml) ?? new BuruSftpConfiguration();
        if (acceptDefaults) config.SftpServerConfig.ApplyDefaults();
        return config;
    }

    /// <summary>Reads config.yaml for a command; an error names the line and cause as the setup check does.</summary>
    public static BuruSftpConfiguration Load(string path)
    {
        try
        {
            return Parse(File.ReadAllText(path), acceptDefaults: true);
        }
        catch (YamlException e)
        {
            throw e.Msg(Spectre.Console.Markup.Escape(Rebex.Sftp.Program.DescribeYamlException(e) ?? e.Message));
        }
    }

    internal static T? Deserialize<T>(string yaml)
    {
        var deserializer = new DeserializerBuilder()
            .WithNamingConvention(CamelCaseNamingConvention.Instance)
            .WithNodeDeserializer(new ScalarValueDeserializer(), s => s.OnTop())
            .Build();
        try
        {
            return deserializer.Deserialize<T>(yaml);
        }
        catch (YamlException e) when (e.InnerException is null && e.Message.StartsWith("Property '"))
        {
            // YamlDotNet drops the cause of an unknown key; it is put back so callers can tell it apart.
            throw new YamlException(e.Start, e.End, e.Message, new SerializationException(e.Message));
        }
    }

    /// <summary>
    /// Enum names (any case) and IP addresses or networks, with an error naming the bad value.
    /// </summary>
    private sealed class ScalarValueDeserializer : INodeDeserializer
    {
        public bool Deserialize(IParser reader, Type expectedType, Func<IParser, Type, object?> nestedObjectDeserializer, out object? value, ObjectDeserializer rootDeserializer)
        {
            var type = Nullable.GetUnderlyingType(expectedType) ?? expectedType;
            value = null;
            if (!(type.IsEnum || type == typeof(IPNetwork)) || !reader.TryConsume<Scalar>(out var scalar))
                return false;

            var text = scalar.Value.Trim();
            if (type.IsEnum)
            {
                if (!Enum.TryParse(type, text, true, out value) || !Enum.IsDefined(type, value) || char.IsDigit(text.FirstOrDefault()))
                    throw new ArgumentException($"'{text}' is not a valid value, use one of: {string.Join(", ", Enum.GetNames(type))}");
            }
            else if (IPAddress.TryParse(text, out var address))
                value = new IPNetwork(address, address.GetAddressBytes().Length * 8);
            else if (IPNetwork.TryParse(text, out var network))
                value = network;
            else
                throw new ArgumentException($"'{text}' is not a valid value for an IP address or network");

            return true;
        }
    }
}
