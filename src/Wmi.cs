using System.Collections.Generic;
using System.Linq;
using System.Management;

partial class Program
{
    /// <summary>
    /// The first instance's value, or "" when the class has no instance or the query fails.
    /// </summary>
    static string GetWmiSingle(string classe, string propriedade)
    {
        return GetWmiList(classe, propriedade).FirstOrDefault() ?? "";
    }

    /// <summary>
    /// Every instance's value, in order, with a missing value as "". A failed query ends the list
    /// instead of stopping the run.
    /// </summary>
    static List<string> GetWmiList(string classe, string propriedade)
    {
        List<string> valores = new List<string>();

        try
        {
            using ManagementObjectSearcher searcher =
                new ManagementObjectSearcher($"SELECT {propriedade} FROM {classe}");
            using ManagementObjectCollection resultados = searcher.Get();

            foreach (ManagementBaseObject item in resultados)
            {
                valores.Add(item[propriedade]?.ToString() ?? "");
            }
        }
        catch
        {
        }

        return valores;
    }

    /// <summary>
    /// The physical disks' sizes added up and written as FormatarBytesParaGb writes bytes; "" when
    /// no disk reports a size.
    /// </summary>
    static string CalcularArmazenamentoTotal()
    {
        ulong total = 0;
        bool algumDisco = false;

        foreach (string tamanho in GetWmiList("Win32_DiskDrive", "Size"))
        {
            if (ulong.TryParse(tamanho, out ulong bytes))
            {
                total += bytes;
                algumDisco = true;
            }
        }

        return algumDisco ? FormatarBytesParaGb(total.ToString()) : "";
    }
}
