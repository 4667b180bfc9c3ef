/*
 * Collects a description of the computer through a console dialogue, writes it as a text report in
 * the user's profile folder and records it once in a Firestore collection. Main asks for the name
 * and the equipment type. It builds an Inventario from WMI values for company machines, or from
 * the OS line alone for personal ones, and derives a SHA-256 equipment identifier. It then writes
 * relatorio_sistema.txt and stores a truncated copy of the report in the Inventario.
 * EnviarParaFirestore signs in anonymously for a bearer token, looks for an earlier upload by
 * document id and, for company machines, by serial number, and creates the document only when
 * nothing is found.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using Microsoft.Win32;

partial class Program
{
    /// <summary>
    /// Sent as the key query parameter of the sign-up call in LoginAnonimoFirebase, while ProjectId
    /// forms the path of every Firestore URL below.
    /// </summary>
    const string FirebaseApiKey = "FIREBASE_API_KEY_PLACEHOLDER";
    const string ProjectId = "PROJECT_ID_PLACEHOLDER";
    /// <summary>
    /// Copied into every Inventario, but only company uploads carry it to Firestore, as
    /// versaoColetor.
    /// </summary>
    const string VersaoColetor = "1.2.1";

    // Firebase's local emulator settings (host:port) point the calls at this machine; unset, they
    // go to Google's hosts.
    static readonly string UrlFirestore = Environment.GetEnvironmentVariable("FIRESTORE_EMULATOR_HOST") is string host && host != ""
        ? "http://" + host
        : "https://firestore.googleapis.com";
    /// <summary>
    /// The emulator form keeps the identitytoolkit.googleapis.com path segment, so both branches
    /// take the same /v1/accounts:signUp suffix in LoginAnonimoFirebase.
    /// </summary>
    static readonly string UrlAutenticacao = Environment.GetEnvironmentVariable("FIREBASE_AUTH_EMULATOR_HOST") is string host && host != ""
        ? "http://" + host + "/identitytoolkit.googleapis.com"
        : "https://identitytoolkit.googleapis.com";

    /// <summary>
    /// Runs the flow once: prompt, collect, identify, write the local report, upload, print the
    /// outcome and wait for a key. The file is written before any network call, so a failed upload
    /// still leaves the report on disk.
    /// </summary>
    static async Task Main()
    {
        // UTF-8 output lets the accented Portuguese messages print correctly.
        Console.OutputEncoding = Encoding.UTF8;
        Console.Title = "Equipe Aurora Digital";

        EscreverTitulo();

        Console.WriteLine("Digite seu nome completo e aperte ENTER.");
        Console.Write("Seu nome completo: ");

        // ReadLine yields null when input is closed; the ?? "" keeps Trim from throwing and lets
        // the loop below ask again.
        string colaborador = (Console.ReadLine() ?? "").Trim();

        while (string.IsNullOrWhiteSpace(colaborador))
        {
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("O nome não pode ficar vazio.");
            Console.ResetColor();

            Console.Write("Digite seu nome completo e aperte ENTER: ");
            colaborador = (Console.ReadLine() ?? "").Trim();
        }

        Console.WriteLine();
        Console.WriteLine("Agora escolha o tipo de equipamento.");
        Console.WriteLine("Digite apenas o número da opção e aperte ENTER.");
        Console.WriteLine();
        Console.WriteLine("1 - Equipamento da Empresa");
        Console.WriteLine("2 - Equipamento Pessoal");
        Console.Write("Escolha uma opção: ");

        // Only "1" or "2" after trimming are accepted; LerOpcaoValida keeps asking otherwise.
        string tipoEscolha = LerOpcaoValida(new[] { "1", "2" });

        // Anything but "2" would mean Empresa, though LerOpcaoValida already limits the answer to
        // the two options.
        string tipo = tipoEscolha == "2" ? "Pessoal" : "Empresa";
        // Personal equipment is never asked for a form factor, so it keeps N/A.
        string formato = "N/A";

        if (tipo == "Empresa")
        {
            Console.WriteLine();
            Console.WriteLine("Agora informe o formato do computador.");
            Console.WriteLine("Digite apenas o número da opção e aperte ENTER.");
            Console.WriteLine();
            Console.WriteLine("1 - Notebook");
            Console.WriteLine("2 - Desktop");
            Console.Write("Escolha uma opção: ");

            string formatoEscolha = LerOpcaoValida(new[] { "1", "2" });
            formato = formatoEscolha == "2" ? "Desktop" : "Notebook";
        }

        Console.WriteLine();
        Console.WriteLine("Coletando informações do computador...");
        Console.WriteLine("Aguarde alguns segundos. Não feche esta janela.");
        Console.WriteLine();

        // Company machines get the full WMI inventory; personal ones get only the OS description,
        // with every hardware field set to N/A.
        Inventario inv = tipo == "Empresa"
            ? ColetarInventarioEmpresa(colaborador, formato)
            : ColetarInventarioPessoal(colaborador);

        // Set after collection because it depends on Tipo and NumeroSerie; GerarIdDocumento then
        // reuses it instead of hashing again.
        inv.IdentificadorEquipamento = GerarIdentificadorEquipamento(inv);

        // The report goes to the profile root, for example C:\Users\name\relatorio_sistema.txt,
        // and WriteAllText replaces any earlier file of that name.
        string caminho = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            "relatorio_sistema.txt"
        );

        // The company report runs several external commands, so this step can take a while.
        string relatorio = tipo == "Empresa"
            ? GerarRelatorioEmpresa(inv)
            : GerarRelatorioPessoal(inv);

        File.WriteAllText(caminho, relatorio, Encoding.UTF8);

        // The upload carries at most 650000 characters of a company report and 4000 of a personal
        // one; the file on disk keeps the full text.
        inv.RelatorioRaw = tipo == "Empresa"
            ? LimitarTexto(relatorio, 650000)
            : LimitarTexto(relatorio, 4000);

        Console.WriteLine("Relatório TXT gerado com sucesso em:");
        Console.WriteLine(caminho);
        Console.WriteLine();

        Console.WriteLine("Verificando se este computador já possui envio registrado...");
        // Does not throw: EnviarParaFirestore turns every exception into Falha, so one of the
        // three branches below always runs.
        ResultadoEnvio resultado = await EnviarParaFirestore(inv);

        Console.WriteLine();

        if (resultado == ResultadoEnvio.Enviado)
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("Inventário enviado com sucesso!");
            Console.WriteLine("Você já pode fechar esta janela.");
            Console.ResetColor();
        }
        else if (resultado == ResultadoEnvio.JaEnviado)
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("Tudo certo!");
            Console.WriteLine("Este computador já realizou o envio do inventário anteriormente.");
            Console.WriteLine("Não é necessário enviar novamente.");
            Console.ResetColor();
        }
        else
        {
            // Falha: the message points the user to the file written before the upload.
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine("Não foi possível enviar o inventário.");
            Console.WriteLine("O relatório TXT foi gerado localmente e pode ser enviado manualmente, se necessário.");
            Console.ResetColor();
        }

        Console.WriteLine();
        Console.WriteLine("Pressione qualquer tecla para fechar...");
        // Holds the window open until a key is pressed.
        Console.ReadKey();
    }

    static void EscreverTitulo()
    {
        Console.WriteLine("============================================================");
        Console.WriteLine("                    Equipe Aurora Digital");
        Console.WriteLine("============================================================");
        Console.WriteLine();
        Console.WriteLine("Este programa coleta as informações necessárias do computador");
        Console.WriteLine("e envia para o painel de inventário da equipe.");
        Console.WriteLine();
    }

    /// <summary>
    /// Reads trimmed lines until one equals an entry of opcoesValidas exactly; " 2 " is accepted as
    /// "2", while "02" or "dois" are rejected and asked again.
    /// </summary>
    static string LerOpcaoValida(string[] opcoesValidas)
    {
        string escolha = (Console.ReadLine() ?? "").Trim();

        while (!opcoesValidas.Contains(escolha))
        {
            Console.WriteLine();
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine("Opção inválida.");
            Console.ResetColor();

            Console.Write("Digite uma das opções acima e aperte ENTER: ");
            escolha = (Console.ReadLine() ?? "").Trim();
        }

        return escolha;
    }

    /// <summary>
    /// Reads just three Win32_OperatingSystem properties; the machine and user names are stored as
    /// the environment returns them, without going through Limpar.
    /// </summary>
    static Inventario ColetarInventarioPessoal(string colaborador)
    {
        string so = GetWmiSingle("Win32_OperatingSystem", "Caption");
        string arquitetura = GetWmiSingle("Win32_OperatingSystem", "OSArchitecture");
        string build = GetWmiSingle("Win32_OperatingSystem", "BuildNumber");

        // Each part is cleaned separately, so a missing value shows as N/A inside the line, as in
        // "N/A 64 bits Build N/A"; the joined text is then cut to 160 characters.
        string sistema = $"{Limpar(so, 300)} {Limpar(arquitetura, 300)} Build {Limpar(build, 300)}".Trim();

        return new Inventario
        {
            Colaborador = Limpar(colaborador, 80),
            Tipo = "Pessoal",
            Formato = "N/A",
            NumeroSerie = "N/A",
            Fabricante = "N/A",
            Modelo = "N/A",
            Cpu = "N/A",
            Ram = "N/A",
            Gpu = "N/A",
            Armazenamento = "N/A",
            SistemaOperacional = Limpar(sistema, 160),
            NomeComputador = Environment.MachineName,
            UsuarioLogado = Environment.UserName,
            VersaoColetor = VersaoColetor
        };
    }

    /// <summary>
    /// Reads eight single WMI values, the list of video controllers and the storage total, then
    /// cleans each into a length-bounded Inventario field. The serial goes through LimparSerial
    /// because it can become the identity key in GerarIdentificadorEquipamento.
    /// </summary>
    static Inventario ColetarInventarioEmpresa(string colaborador, string formato)
    {
        string fabricante = GetWmiSingle("Win32_ComputerSystem", "Manufacturer");
        string modelo = GetWmiSingle("Win32_ComputerSystem", "Model");
        // TotalPhysicalMemory arrives as a byte count in text form and is turned into GB by
        // FormatarBytesParaGb.
        string memoriaBytes = GetWmiSingle("Win32_ComputerSystem", "TotalPhysicalMemory");
        string serial = GetWmiSingle("Win32_BIOS", "SerialNumber");
        string cpu = GetWmiSingle("Win32_Processor", "Name");
        string so = GetWmiSingle("Win32_OperatingSystem", "Caption");
        string arquitetura = GetWmiSingle("Win32_OperatingSystem", "OSArchitecture");
        string build = GetWmiSingle("Win32_OperatingSystem", "BuildNumber");

        string ram = FormatarBytesParaGb(memoriaBytes);

        // Several adapters, such as an integrated and a discrete GPU, are joined as "A | B"; blank
        // names are dropped first so no empty segment appears.
        string gpu = string.Join(" | ", GetWmiList("Win32_VideoController", "Name")
                                        .Where(x => !string.IsNullOrWhiteSpace(x)));

        string armazenamento = CalcularArmazenamentoTotal();

        // An empty join, from no adapters or only blank names, becomes N/A before Limpar sees it.
        if (string.IsNullOrWhiteSpace(gpu))
            gpu = "N/A";

        if (string.IsNullOrWhiteSpace(armazenamento))
            armazenamento = "N/A";

        string sistema = $"{Limpar(so, 300)} {Limpar(arquitetura, 300)} Build {Limpar(build, 300)}".Trim();

        return new Inventario
        {
            Colaborador = Limpar(colaborador, 80),
            Tipo = "Empresa",
            Formato = formato,
            NumeroSerie = LimparSerial(serial),
            Fabricante = Limpar(fabricante, 120),
            Modelo = Limpar(modelo, 160),
            Cpu = Limpar(cpu, 220),
            Ram = Limpar(ram, 80),
            Gpu = Limpar(gpu, 300),
            Armazenamento = Limpar(armazenamento, 120),
            SistemaOperacional = Limpar(sistema, 160),
            NomeComputador = Limpar(Environment.MachineName, 120),
            UsuarioLogado = Limpar(Environment.UserName, 120),
            VersaoColetor = VersaoColetor
        };
    }

    /// <summary>
    /// Holds the timestamp, name, type and OS line only; no external command is run for personal
    /// equipment.
    /// </summary>
    static string GerarRelatorioPessoal(Inventario inv)
    {
        StringBuilder sb = new StringBuilder();

        sb.AppendLine("============================================================");
        sb.AppendLine("                    Equipe Aurora Digital");
        sb.AppendLine("============================================================");
        sb.AppendLine("DECLARAÇÃO DE EQUIPAMENTO PESSOAL");
        sb.AppendLine("============================================================");
        // Local time on this machine, unlike dataRegistro in Firestore, which is UTC.
        sb.AppendLine($"Data/Hora da Coleta: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
        sb.AppendLine($"Colaborador: {inv.Colaborador}");
        sb.AppendLine($"Tipo de Equipamento: {inv.Tipo}");
        sb.AppendLine($"Sistema Operacional: {inv.SistemaOperacional}");
        sb.AppendLine("============================================================");
        sb.AppendLine();
        sb.AppendLine("Por se tratar de equipamento pessoal, dados técnicos detalhados");
        sb.AppendLine("não foram coletados pelo sistema.");
        sb.AppendLine();

        return sb.ToString();
    }

    /// <summary>
    /// Builds a NAME=value summary block, a readable block with the same fields, then the raw
    /// output of four PowerShell CIM queries, getmac and systeminfo. Each command goes through
    /// ExecutarComando, so one that fails adds N/A or an error line instead of stopping the report.
    /// </summary>
    static string GerarRelatorioEmpresa(Inventario inv)
    {
        StringBuilder sb = new StringBuilder();

        sb.AppendLine("============================================================");
        sb.AppendLine("                    Equipe Aurora Digital");
        sb.AppendLine("============================================================");
        sb.AppendLine("RELATORIO AUTOMATICO DE INVENTARIO DE HARDWARE");
        sb.AppendLine("============================================================");
        sb.AppendLine($"Data/Hora da Coleta: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
        sb.AppendLine($"Usuario Logado: {inv.UsuarioLogado}");
        sb.AppendLine($"Nome do Computador: {inv.NomeComputador}");
        sb.AppendLine("============================================================");
        sb.AppendLine();

        sb.AppendLine("============================================================");
        // One field per line in the form NAME=value, using the already cleaned Inventario values,
        // so none of them holds a line break from the raw WMI text.
        sb.AppendLine("=== RESUMO PARA IMPORTACAO NO SISTEMA ===");
        sb.AppendLine("============================================================");
        sb.AppendLine($"NUMERO_SERIE={inv.NumeroSerie}");
        sb.AppendLine($"FABRICANTE={inv.Fabricante}");
        sb.AppendLine($"MODELO={inv.Modelo}");
        sb.AppendLine($"CPU={inv.Cpu}");
        sb.AppendLine($"RAM={inv.Ram}");
        sb.AppendLine($"GPU={inv.Gpu}");
        sb.AppendLine($"ARMAZENAMENTO={inv.Armazenamento}");
        sb.AppendLine($"SISTEMA_OPERACIONAL={inv.SistemaOperacional}");
        sb.AppendLine($"NOME_COMPUTADOR={inv.NomeComputador}");
        sb.AppendLine($"USUARIO_LOGADO={inv.UsuarioLogado}");
        sb.AppendLine();

        sb.AppendLine("============================================================");
        sb.AppendLine("=== DADOS PRINCIPAIS DO EQUIPAMENTO ===");
        sb.AppendLine("============================================================");
        sb.AppendLine($"Colaborador: {inv.Colaborador}");
        sb.AppendLine($"Tipo: {inv.Tipo}");
        sb.AppendLine($"Formato: {inv.Formato}");
        sb.AppendLine($"Fabricante: {inv.Fabricante}");
        sb.AppendLine($"Modelo: {inv.Modelo}");
        sb.AppendLine($"Numero de Serie: {inv.NumeroSerie}");
        sb.AppendLine($"Sistema Operacional: {inv.SistemaOperacional}");
        sb.AppendLine($"Processador: {inv.Cpu}");
        sb.AppendLine($"Memoria RAM Total: {inv.Ram}");
        sb.AppendLine($"GPU: {inv.Gpu}");
        sb.AppendLine($"Armazenamento Total: {inv.Armazenamento}");
        sb.AppendLine($"Nome do Computador: {inv.NomeComputador}");
        sb.AppendLine($"Usuario Logado: {inv.UsuarioLogado}");
        sb.AppendLine();

        sb.AppendLine("============================================================");
        sb.AppendLine("=== MEMORIA RAM INSTALADA ===");
        sb.AppendLine("============================================================");
        // One line per memory module, with Capacity divided by 1GB and rounded to two places:
        // 8589934592 bytes prints as 8 GB.
        string ramDetalhada = ExecutarComando(
            "powershell.exe",
            "-NoProfile -ExecutionPolicy Bypass -Command \"Get-CimInstance Win32_PhysicalMemory | ForEach-Object { 'Slot: ' + $_.DeviceLocator + ' | Capacidade: ' + ([math]::Round($_.Capacity / 1GB,2)) + ' GB | Velocidade: ' + $_.Speed + ' MHz | Fabricante: ' + $_.Manufacturer }\""
        );
        sb.AppendLine(ramDetalhada);
        sb.AppendLine();

        sb.AppendLine("============================================================");
        sb.AppendLine("=== GPU / PLACA DE VIDEO ===");
        sb.AppendLine("============================================================");
        // A missing or zero AdapterRAM is false in the PowerShell if, so VRAM prints as N/A
        // instead of 0 GB.
        string gpuDetalhada = ExecutarComando(
            "powershell.exe",
            "-NoProfile -ExecutionPolicy Bypass -Command \"Get-CimInstance Win32_VideoController | ForEach-Object { $vram = if ($_.AdapterRAM) { ([math]::Round($_.AdapterRAM / 1GB,2)).ToString() + ' GB' } else { 'N/A' }; 'GPU: ' + $_.Name + ' | VRAM: ' + $vram + ' | Driver: ' + $_.DriverVersion }\""
        );
        sb.AppendLine(gpuDetalhada);
        sb.AppendLine();

        sb.AppendLine("============================================================");
        sb.AppendLine("=== ARMAZENAMENTO FISICO ===");
        sb.AppendLine("============================================================");
        // Disks are sorted by Index; each writes model, size rounded to whole GB, interface, media
        // type and serial on separate lines, and the trailing empty string leaves a blank line
        // between disks.
        string disksFisicos = ExecutarComando(
            "powershell.exe",
            "-NoProfile -ExecutionPolicy Bypass -Command \"Get-CimInstance Win32_DiskDrive | Sort-Object Index | ForEach-Object { 'Disco ' + $_.Index + ': ' + $_.Model; ' - Tamanho: ' + ([math]::Round($_.Size / 1GB,0)) + ' GB'; ' - Interface: ' + $_.InterfaceType; ' - Tipo: ' + $_.MediaType; ' - Serial do Disco: ' + $_.SerialNumber; '' }\""
        );
        sb.AppendLine(disksFisicos);
        sb.AppendLine();

        sb.AppendLine("============================================================");
        sb.AppendLine("=== UNIDADES / ESPACO EM DISCO ===");
        sb.AppendLine("============================================================");
        // DriveType=3 keeps only local fixed disks, leaving out removable, network and optical
        // drives.
        string disksLogicos = ExecutarComando(
            "powershell.exe",
            "-NoProfile -ExecutionPolicy Bypass -Command \"Get-CimInstance Win32_LogicalDisk -Filter 'DriveType=3' | ForEach-Object { 'Unidade: ' + $_.DeviceID + ' | Total: ' + ([math]::Round($_.Size / 1GB,0)) + ' GB | Livre: ' + ([math]::Round($_.FreeSpace / 1GB,0)) + ' GB' }\""
        );
        sb.AppendLine(disksLogicos);
        sb.AppendLine();

        sb.AppendLine("============================================================");
        sb.AppendLine("=== ENDERECOS MAC ===");
        sb.AppendLine("============================================================");
        // Run through cmd.exe /c so the shell exits as soon as getmac finishes and WaitForExit
        // returns.
        string mac = ExecutarComando("cmd.exe", "/c getmac /v");
        sb.AppendLine(mac);
        sb.AppendLine();

        sb.AppendLine("============================================================");
        sb.AppendLine("=== SYSTEMINFO COMPLETO ===");
        sb.AppendLine("============================================================");
        // Decoded with the OEM code page set up in ExecutarComando, like the other command
        // outputs.
        string systeminfo = ExecutarComando("cmd.exe", "/c systeminfo");
        sb.AppendLine(systeminfo);

        return sb.ToString();
    }

    /// <summary>
    /// Outcomes of an upload: created now, found as already sent (by lookup or by a conflict
    /// reply), or failed; Main chooses its message from this value.
    /// </summary>
    enum ResultadoEnvio
    {
        Enviado,
        JaEnviado,
        Falha
    }

    /// <summary>
    /// Order matters: sign in, look for an earlier upload, then create. Posting with ?documentId=
    /// asks Firestore to create the document under that id, and an id already taken is answered
    /// with ALREADY_EXISTS, so two runs racing past the checks still end as JaEnviado.
    /// </summary>
    static async Task<ResultadoEnvio> EnviarParaFirestore(Inventario inv)
    {
        try
        {
            // A failed sign-in throws and reaches the catch below as Falha.
            string token = await LoginAnonimoFirebase();

            using HttpClient client = new HttpClient();
            // The token goes in the default headers, so the lookups and the create all send it.
            client.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", token);

            string documentId = GerarIdDocumento(inv);

            // Any match, by id or by serial, in either collection stops here without writing.
            bool jaExiste = await VerificarEnvioExistente(client, documentId, inv);

            if (jaExiste)
                return ResultadoEnvio.JaEnviado;

            string url =
                $"{UrlFirestore}/v1/projects/{ProjectId}/databases/(default)/documents/mapeamento" +
                "?documentId=" + Uri.EscapeDataString(documentId);

            // The REST body has the form {"fields": {name: {stringValue: ...}}};
            // MontarCamposFirestore supplies the inner map.
            var campos = MontarCamposFirestore(inv);

            var documento = new Dictionary<string, object>
            {
                ["fields"] = campos
            };

            string corpo = JsonSerializer.Serialize(documento);

            using StringContent content = new StringContent(corpo, Encoding.UTF8, "application/json");

            HttpResponseMessage response = await client.PostAsync(url, content);
            string respostaTexto = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                // A conflict here means the same id was created after the lookups ran.
                if (respostaTexto.Contains("ALREADY_EXISTS"))
                    return ResultadoEnvio.JaEnviado;

                // Other error replies are printed as the raw body returned by the server.
                Console.WriteLine("Resposta do sistema:");
                Console.WriteLine(respostaTexto);
                return ResultadoEnvio.Falha;
            }

            return ResultadoEnvio.Enviado;
        }
        catch (Exception ex)
        {
            // Network errors, JSON parsing errors and the exceptions thrown by
            // LoginAnonimoFirebase all end up here.
            Console.WriteLine("Erro ao enviar:");
            Console.WriteLine(ex.Message);
            return ResultadoEnvio.Falha;
        }
    }

    /// <summary>
    /// Returns on the first match, in this order: id in mapeamento, id in historico_mapeamento,
    /// then for company machines with a usable serial a numeroSerie match in each collection.
    /// Personal machines are checked by id only. The serial queries also find documents stored
    /// under another id that carry the same serial.
    /// </summary>
    static async Task<bool> VerificarEnvioExistente(HttpClient client, string documentId, Inventario inv)
    {
        if (await DocumentoExiste(client, "mapeamento", documentId))
            return true;

        if (await DocumentoExiste(client, "historico_mapeamento", documentId))
            return true;

        // Same usable-serial test as in GerarIdentificadorEquipamento, so N/A and NAO_DETECTADO
        // never produce a serial query.
        if (inv.Tipo == "Empresa" &&
            !string.IsNullOrWhiteSpace(inv.NumeroSerie) &&
            inv.NumeroSerie != "N/A" &&
            inv.NumeroSerie != "NAO_DETECTADO")
        {
            bool ativo = await ExisteDocumentoComNumeroSerie(
            client,
            "mapeamento",
            inv.NumeroSerie);

            if (ativo)
                return true;

            bool historico = await ExisteDocumentoComNumeroSerie(
            client,
            "historico_mapeamento",
            inv.NumeroSerie
            );

            if (historico)
                return true;
        }

        return false;
    }

    /// <summary>
    /// A 2xx reply counts as present and every other status as absent; an exception from GetAsync
    /// propagates to EnviarParaFirestore.
    /// </summary>
    static async Task<bool> DocumentoExiste(HttpClient client, string colecao, string documentId)
    {
        // documentId is placed in the path unescaped; from GerarIdDocumento it holds only
        // lowercase letters, digits and one underscore.
        string url = $"{UrlFirestore}/v1/projects/{ProjectId}/databases/(default)/documents/{colecao}/{documentId}";

        var response = await client.GetAsync(url);
        return response.IsSuccessStatusCode;
    }

    /// <summary>
    /// Runs a structured query for at most one document whose numeroSerie string equals the given
    /// serial exactly, case included.
    /// </summary>
    static async Task<bool> ExisteDocumentoComNumeroSerie(HttpClient client, string colecao, string numeroSerie)
    {
        string url =
            $"{UrlFirestore}/v1/projects/{ProjectId}/databases/(default)/documents:runQuery";

        // A single-collection query with one EQUAL field filter and limit 1, serialized into the
        // runQuery request body.
        var query = new Dictionary<string, object>
        {
            ["structuredQuery"] = new Dictionary<string, object>
            {
                ["from"] = new object[]
                {
                    new Dictionary<string, object>
                    {
                        ["collectionId"] = colecao
                    }
                },
                ["where"] = new Dictionary<string, object>
                {
                    ["fieldFilter"] = new Dictionary<string, object>
                    {
                        ["field"] = new Dictionary<string, object>
                        {
                            ["fieldPath"] = "numeroSerie"
                        },
                        ["op"] = "EQUAL",
                        ["value"] = new Dictionary<string, object>
                        {
                            ["stringValue"] = numeroSerie
                        }
                    }
                },
                ["limit"] = 1
            }
        };

        string json = JsonSerializer.Serialize(query);

        using StringContent content = new StringContent(
            json,
            Encoding.UTF8,
            "application/json"
        );

        HttpResponseMessage response = await client.PostAsync(url, content);
        string responseText = await response.Content.ReadAsStringAsync();

        // A rejected query is read as no match, so the upload goes ahead.
        if (!response.IsSuccessStatusCode)
            return false;

        using JsonDocument doc = JsonDocument.Parse(responseText);

        // runQuery answers with a JSON array; elements without a document property, such as one
        // holding only readTime when nothing matched, are skipped, so an empty result returns
        // false.
        foreach (var item in doc.RootElement.EnumerateArray())
        {
            if (item.TryGetProperty("document", out _))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Every upload sends ten fields, including dataRegistro as the current UTC time; company
    /// uploads add eight more, among them the fixed origem value coletor-exe. Personal uploads
    /// still send numeroSerie, gpu and armazenamento, each as N/A.
    /// </summary>
    static Dictionary<string, object> MontarCamposFirestore(Inventario inv)
    {
        var campos = new Dictionary<string, object>
        {
            ["colaborador"] = StringValue(inv.Colaborador),
            ["tipo"] = StringValue(inv.Tipo),
            ["dataRegistro"] = TimestampValue(DateTime.UtcNow),
            ["formato"] = StringValue(inv.Formato),
            ["numeroSerie"] = StringValue(inv.NumeroSerie),
            ["gpu"] = StringValue(inv.Gpu),
            ["armazenamento"] = StringValue(inv.Armazenamento),
            ["sistemaOperacional"] = StringValue(inv.SistemaOperacional),
            ["relatorioRaw"] = StringValue(inv.RelatorioRaw),
            ["identificadorEquipamento"] = StringValue(inv.IdentificadorEquipamento)
        };

        if (inv.Tipo == "Empresa")
        {
            campos["fabricante"] = StringValue(inv.Fabricante);
            campos["modelo"] = StringValue(inv.Modelo);
            campos["cpu"] = StringValue(inv.Cpu);
            campos["ram"] = StringValue(inv.Ram);
            campos["nomeComputador"] = StringValue(inv.NomeComputador);
            campos["usuarioLogado"] = StringValue(inv.UsuarioLogado);
            campos["origem"] = StringValue("coletor-exe");
            campos["versaoColetor"] = StringValue(inv.VersaoColetor);
        }

        return campos;
    }

    /// <summary>
    /// Wraps a value as a Firestore string field; null, empty or blank becomes N/A, so every stored
    /// string is non-empty.
    /// </summary>
    static Dictionary<string, object> StringValue(string valor)
    {
        return new Dictionary<string, object>
        {
            ["stringValue"] = string.IsNullOrWhiteSpace(valor) ? "N/A" : valor
        };
    }

    /// <summary>
    /// The "o" format of a UTC DateTime is ISO 8601 text with seven fractional digits and a
    /// trailing Z.
    /// </summary>
    static Dictionary<string, object> TimestampValue(DateTime valor)
    {
        return new Dictionary<string, object>
        {
            ["timestampValue"] = valor.ToUniversalTime().ToString("o")
        };
    }

    /// <summary>
    /// Posts only returnSecureToken to accounts:signUp, which creates a new anonymous user on each
    /// call and returns its idToken; that token is the bearer credential for every Firestore
    /// request of this run.
    /// </summary>
    static async Task<string> LoginAnonimoFirebase()
    {
        using HttpClient client = new HttpClient();

        string url =
            UrlAutenticacao + "/v1/accounts:signUp?key=" +
            FirebaseApiKey;

        string body = "{\"returnSecureToken\":true}";

        using StringContent content = new StringContent(
            body,
            Encoding.UTF8,
            "application/json"
        );

        HttpResponseMessage response = await client.PostAsync(url, content);
        string responseText = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            // A key restricted by HTTP referrer refuses requests without a matching Referer
            // header, and this client sends none; the message names the key setting to change.
            if (responseText.Contains("API_KEY_HTTP_REFERRER_BLOCKED"))
            {
                throw new Exception(
                    "A chave do Firebase está bloqueando programas desktop. " +
                    "Remova a restrição HTTP referrer da API Key ou use uma chave separada sem restrição de referer."
                );
            }

            throw new Exception("Falha no acesso ao sistema: " + responseText);
        }

        using JsonDocument doc = JsonDocument.Parse(responseText);
        // A reply without idToken makes GetProperty throw, which EnviarParaFirestore reports as
        // Falha.
        var token = doc.RootElement.GetProperty("idToken").GetString();

        if (string.IsNullOrWhiteSpace(token))
            throw new Exception("Token do sistema não recebido.");

        return token;
    }

    /// <summary>
    /// The id is the prefix plus the first 32 of the identifier's 64 hex characters, 40 characters
    /// in all, as in empresa_ followed by 32 hex digits. The fallback covers a call made before
    /// Main has set the identifier.
    /// </summary>
    static string GerarIdDocumento(Inventario inv)
    {
        if (string.IsNullOrWhiteSpace(inv.IdentificadorEquipamento))
            inv.IdentificadorEquipamento = GerarIdentificadorEquipamento(inv);

        string prefixo = inv.Tipo == "Empresa" ? "empresa" : "pessoal";

        return prefixo + "_" + inv.IdentificadorEquipamento.Substring(0, 32);
    }

    /// <summary>
    /// Company machines with a usable serial hash "EMPRESA|SERIAL|" plus the upper-cased serial, so
    /// the identifier does not change when the computer is renamed. Everything else, including
    /// company machines whose serial was not found, hashes MachineGuid and the machine name, yet
    /// still gets an empresa_ document id when Tipo is Empresa.
    /// </summary>
    static string GerarIdentificadorEquipamento(Inventario inv)
    {
        string chaveBase;

        if (inv.Tipo == "Empresa" &&
            !string.IsNullOrWhiteSpace(inv.NumeroSerie) &&
            inv.NumeroSerie != "N/A" &&
            inv.NumeroSerie != "NAO_DETECTADO")
        {
            chaveBase = "EMPRESA|SERIAL|" + inv.NumeroSerie.ToUpperInvariant();
        }
        else
        {
            string machineGuid = ObterMachineGuid();

            // For example PESSOAL|MACHINE|guid|DESKTOP-01; renaming the computer changes this key,
            // the hash and so the document id.
            chaveBase = "PESSOAL|MACHINE|" + machineGuid + "|" + Environment.MachineName;
        }

        return HashSha256(chaveBase);
    }

    /// <summary>
    /// Reads MachineGuid under HKLM\SOFTWARE\Microsoft\Cryptography. A missing key, a missing or
    /// blank value, or any exception falls back to machine name plus user name, which differs for
    /// each user signed in on the same machine.
    /// </summary>
    static string ObterMachineGuid()
    {
        try
        {
            using RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");

            string guid = key?.GetValue("MachineGuid")?.ToString();

            if (!string.IsNullOrWhiteSpace(guid))
                return guid.Trim();
        }
        catch
        {
        }

        return Environment.MachineName + "|" + Environment.UserName;
    }

    /// <summary>
    /// Gives 64 lowercase hex characters for any input; GerarIdDocumento relies on that length when
    /// it takes 32.
    /// </summary>
    static string HashSha256(string texto)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(texto);
        byte[] hash = SHA256.HashData(bytes);

        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Parses with the current culture and divides by 1024 three times, rounding to two places:
    /// 17179869184 gives "16 GB", 8463204352 gives 7.88, written with the culture's decimal
    /// separator. Empty or unparsable text gives N/A.
    /// </summary>
    static string FormatarBytesParaGb(string bytesTexto)
    {
        if (!double.TryParse(bytesTexto, out double bytes))
            return "N/A";

        double gb = Math.Round(bytes / 1024d / 1024d / 1024d, 2);
        return $"{gb} GB";
    }

    /// <summary>
    /// Starts a hidden process with both streams redirected and waits for it. It returns trimmed
    /// stdout, else trimmed stderr, else N/A, and turns any exception into a one-line error text,
    /// so building the report does not throw here.
    /// </summary>
    static string ExecutarComando(string arquivo, string argumentos)
    {
        try
        {
            // Console tools such as systeminfo print in the OEM code page (850 on a Portuguese
            // Windows), which .NET reads through the code pages provider.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Encoding codificacaoOem = Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage);

            ProcessStartInfo info = new ProcessStartInfo
            {
                FileName = arquivo,
                Arguments = argumentos,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = codificacaoOem,
                StandardErrorEncoding = codificacaoOem
            };

            using Process p = Process.Start(info);

            // Process.Start returns null when no new process was started.
            if (p == null)
                return "N/A";

            string output = p.StandardOutput.ReadToEnd();
            string erro = p.StandardError.ReadToEnd();

            p.WaitForExit();

            if (!string.IsNullOrWhiteSpace(output))
                return output.Trim();

            if (!string.IsNullOrWhiteSpace(erro))
                return erro.Trim();

            return "N/A";
        }
        catch (Exception ex)
        {
            return "Erro ao executar comando: " + ex.Message;
        }
    }

    /// <summary>
    /// Removes NUL characters, trims, then cuts to max; blank input, or text left empty after
    /// removing NULs, gives N/A. Example: "ABC\0\0 " with max 2 becomes "ABC" and then "AB".
    /// </summary>
    static string Limpar(string valor, int max = 300)
    {
        if (string.IsNullOrWhiteSpace(valor))
            return "N/A";

        string limpo = valor.Replace("\0", "").Trim();

        if (limpo.Length > max)
            limpo = limpo.Substring(0, max);

        return string.IsNullOrWhiteSpace(limpo) ? "N/A" : limpo;
    }

    /// <summary>
    /// Example: " abc-12/34 " becomes "ABC-1234". If every character is stripped, as with "///",
    /// or the serial is blank, for which Limpar gives "N/A", the result is "NAO_DETECTADO".
    /// </summary>
    static string LimparSerial(string valor)
    {
        // N/A from Limpar is mapped to empty first; otherwise the regex would strip its slash and
        // keep "NA" as if it were a serial.
        string limpo = Limpar(valor, 80).ToUpperInvariant();
        limpo = limpo == "N/A" ? "" : Regex.Replace(limpo, "[^A-Z0-9._-]", "");

        return string.IsNullOrWhiteSpace(limpo) ? "NAO_DETECTADO" : limpo;
    }

    /// <summary>
    /// Counts UTF-16 characters, not bytes; null or empty gives N/A. A 5000-character personal
    /// report with max 4000 keeps its first 4000 characters.
    /// </summary>
    static string LimitarTexto(string texto, int max)
    {
        if (string.IsNullOrEmpty(texto))
            return "N/A";

        return texto.Length <= max ? texto : texto.Substring(0, max);
    }
}
