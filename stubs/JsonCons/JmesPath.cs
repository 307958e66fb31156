// Stands in for JsonCons.JmesPath (not served): JMESPath over System.Text.Json, handed on to JmesPath.Net.
using System.Text.Json;

namespace JsonCons.JmesPath;

public class JmesPathParseException(string message, Exception inner) : Exception(message, inner);

public static class JsonTransformer
{
    public static JsonDocument Transform(JsonElement doc, string jmesPath)
    {
        var jmes = new DevLab.JmesPath.JmesPath();
        DevLab.JmesPath.Expressions.JmesPathExpression expression;
        try
        {
            expression = jmes.Parse(jmesPath);
        }
        catch (Exception e)
        {
            throw new JmesPathParseException(e.Message, e);
        }

        var result = expression.Transform(DevLab.JmesPath.JmesPath.ParseJson(doc.GetRawText())).AsJToken();
        return JsonDocument.Parse(result?.ToString(Newtonsoft.Json.Formatting.None) ?? "null");
    }
}
