// Stand-in for the System.Management package, which works only on Windows: it answers
// "SELECT prop, ... FROM class" from a JSON file that describes one machine, named by the
// environment variable WMI_STUB and shaped like { "Win32_BIOS": [ { "SerialNumber": "ABC123" } ] }.
// A class that the file lacks, or no file, gives no instances. Only the members the collector
// calls are here, in the real package's shapes.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string consulta;

        public ManagementObjectSearcher(string queryString)
        {
            consulta = queryString;
        }

        public ManagementObjectCollection Get()
        {
            Match partes = Regex.Match(consulta, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);

            if (!partes.Success)
                throw new ArgumentException("Invalid query: " + consulta);

            string[] propriedades = partes.Groups[1].Value.Split(',').Select(p => p.Trim()).ToArray();
            List<ManagementBaseObject> instancias = new List<ManagementBaseObject>();
            string arquivo = Environment.GetEnvironmentVariable("WMI_STUB");

            if (string.IsNullOrEmpty(arquivo) || !File.Exists(arquivo))
                return new ManagementObjectCollection(instancias);

            using JsonDocument maquina = JsonDocument.Parse(File.ReadAllText(arquivo));

            foreach (JsonProperty classe in maquina.RootElement.EnumerateObject())
            {
                if (!classe.Name.Equals(partes.Groups[2].Value, StringComparison.OrdinalIgnoreCase))
                    continue;

                foreach (JsonElement instancia in classe.Value.EnumerateArray())
                {
                    Dictionary<string, object> valores = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                    foreach (JsonProperty valor in instancia.EnumerateObject())
                    {
                        if (propriedades.Contains("*") || propriedades.Contains(valor.Name, StringComparer.OrdinalIgnoreCase))
                            valores[valor.Name] = Converter(valor.Value);
                    }

                    instancias.Add(new ManagementBaseObject(valores));
                }
            }

            return new ManagementObjectCollection(instancias);
        }

        // WMI hands numbers over as integers where they are whole, as UInt64 sizes are.
        private static object Converter(JsonElement valor)
        {
            switch (valor.ValueKind)
            {
                case JsonValueKind.String:
                    return valor.GetString();
                case JsonValueKind.Number:
                    return valor.TryGetUInt64(out ulong inteiro) ? inteiro : valor.GetDouble();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return valor.GetBoolean();
                default:
                    return null;
            }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> instancias;

        internal ManagementObjectCollection(List<ManagementBaseObject> instancias)
        {
            this.instancias = instancias;
        }

        public IEnumerator GetEnumerator()
        {
            return instancias.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> valores;

        internal ManagementBaseObject(Dictionary<string, object> valores)
        {
            this.valores = valores;
        }

        // A property the instance has no value for reads as null, as an empty WMI property does.
        public object this[string propertyName]
        {
            get { return valores.TryGetValue(propertyName, out object valor) ? valor : null; }
        }
    }
}
