using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

/// <summary>
/// Runs the built collector as its users do: the answers typed on standard input, the user's
/// profile in a new temporary folder, the machine described to the WMI stand-in, and the shell
/// stand-ins on PATH. The run ends in Console.ReadKey, which throws without a console, so a run is
/// judged by what it printed and wrote.
/// </summary>
static class Execucao
{
    public static readonly string Raiz = AcharRaiz();

    public static (string Saida, string Relatorio) Coletor(string respostas, object maquina, string hostFirebase)
    {
        string perfil = Directory.CreateTempSubdirectory("coletor").FullName;
        string arquivoMaquina = Path.Combine(perfil, "maquina.json");
        File.WriteAllText(arquivoMaquina, JsonSerializer.Serialize(maquina));

        ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Coletor.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            WorkingDirectory = perfil
        };
        info.Environment["HOME"] = perfil;
        info.Environment["WMI_STUB"] = arquivoMaquina;
        info.Environment["PATH"] = Path.Combine(Raiz, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
        info.Environment["FIRESTORE_EMULATOR_HOST"] = hostFirebase;
        info.Environment["FIREBASE_AUTH_EMULATOR_HOST"] = hostFirebase;

        using Process processo = Process.Start(info);
        Task<string> saida = processo.StandardOutput.ReadToEndAsync();
        processo.StandardError.ReadToEndAsync();
        processo.StandardInput.Write(respostas);
        processo.StandardInput.Close();

        if (!processo.WaitForExit(60000))
            processo.Kill(true);

        string relatorio = Path.Combine(perfil, "relatorio_sistema.txt");
        return (saida.Result, File.Exists(relatorio) ? File.ReadAllText(relatorio) : "");
    }

    public static int PortaLivre()
    {
        TcpListener escuta = new TcpListener(IPAddress.Loopback, 0);
        escuta.Start();
        int porta = ((IPEndPoint)escuta.LocalEndpoint).Port;
        escuta.Stop();
        return porta;
    }

    /// <summary>
    /// A machine file for the WMI stand-in; the tests change the serial and the lists they check.
    /// </summary>
    public static Dictionary<string, object> Maquina(string serial)
    {
        return new Dictionary<string, object>
        {
            ["Win32_ComputerSystem"] = new[] { new { Manufacturer = "Dell Inc.", Model = "OptiPlex 7090", TotalPhysicalMemory = 17179869184 } },
            ["Win32_BIOS"] = new[] { new { SerialNumber = serial } },
            ["Win32_Processor"] = new[] { new { Name = "Intel(R) Core(TM) i7-10700" } },
            ["Win32_OperatingSystem"] = new[] { new { Caption = "Microsoft Windows 10 Pro", OSArchitecture = "64 bits", BuildNumber = "19045" } },
            ["Win32_VideoController"] = new[] { new { Name = "Intel UHD 630" }, new { Name = " " }, new { Name = "NVIDIA T400" } },
            ["Win32_DiskDrive"] = new[] { new { Size = 274877906944 }, new { Size = 549755813888 } }
        };
    }

    static string AcharRaiz()
    {
        DirectoryInfo pasta = new DirectoryInfo(AppContext.BaseDirectory);

        while (!Directory.Exists(Path.Combine(pasta.FullName, "stubs")))
            pasta = pasta.Parent;

        return pasta.FullName;
    }
}
