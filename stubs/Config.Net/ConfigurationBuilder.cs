// Stand-in for the Config.Net package (not served here): only what the program calls.
// Build() returns an implementation of the settings interface whose getters read a JSON file,
// falling back to each property's [DefaultValue], and whose setters write the file back.
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Config.Net
{
    public class ConfigurationBuilder<T> where T : class
    {
        private string _jsonFile;

        public ConfigurationBuilder<T> UseJsonFile(string jsonFile)
        {
            _jsonFile = jsonFile;
            return this;
        }

        public T Build()
        {
            var settings = DispatchProxy.Create<T, JsonFileSettings>();
            ((JsonFileSettings)(object)settings).JsonFile = _jsonFile;
            return settings;
        }
    }

    /// <summary>Answers the property accessors of a settings interface from a JSON file.</summary>
    public class JsonFileSettings : DispatchProxy
    {
        private static readonly object FileLock = new();

        internal string JsonFile;

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            // The property name follows "get_" or "set_".
            var name = targetMethod.Name.Substring(4);
            var property = targetMethod.DeclaringType.GetProperty(name);
            lock (FileLock)
            {
                var values = File.Exists(JsonFile) ? JsonNode.Parse(File.ReadAllText(JsonFile)).AsObject() : new JsonObject();
                if (targetMethod.Name.StartsWith("set_"))
                {
                    values[name] = JsonSerializer.SerializeToNode(args[0], property.PropertyType);
                    File.WriteAllText(JsonFile, values.ToJsonString());
                    return null;
                }
                if (values[name] is JsonNode value)
                    return value.Deserialize(property.PropertyType);
            }
            return property.GetCustomAttribute<DefaultValueAttribute>().Value;
        }
    }
}
