/*
 * Runs the built collector end to end against one local Firebase server shared by the whole class,
 * and checks its console output, its report file and the stored mapeamento documents. The server
 * keeps documents in memory for as long as the fixture lives, so each test uses its own serial to
 * keep its record IDs apart, whatever order the tests run in.
 */
using System;
using System.Text.Json;
using Xunit;

public class ColetorTests : IClassFixture<FirebaseLocal>
{
    // A machine without a usable serial is keyed by the machine; with no registry here, its
    // MachineGuid falls back to machine name and user name.
    static readonly string ChaveDaMaquina =
        $"PESSOAL|MACHINE|{Environment.MachineName}|{Environment.UserName}|{Environment.MachineName}";

    readonly FirebaseLocal firebase;

    public ColetorTests(FirebaseLocal firebase)
    {
        this.firebase = firebase;
    }

    /// <summary>
    /// An empty name and an out-of-range choice are each rejected and asked again, and the answers
    /// after them end in the Desktop format. The serial " abc-12/34 " comes out as ABC-1234: it is
    /// trimmed and upper-cased, and the slash is dropped. The blank video controller drops out of
    /// the GPU list, and the two disks, 256 and 512 GiB in bytes, add up to 768 GB.
    /// </summary>
    [Fact]
    public void EmpresaPerguntaDeNovoEGravaRelatorioMesmoSemEnvio()
    {
        (string saida, string relatorio) = Execucao.Coletor(
            "\nMaria Silva\n3\n1\n2\n", Execucao.Maquina(" abc-12/34 "), "127.0.0.1:" + Execucao.PortaLivre());

        Assert.Contains("O nome não pode ficar vazio.", saida);
        Assert.Contains("Opção inválida.", saida);
        Assert.Contains("Colaborador: Maria Silva", relatorio);
        Assert.Contains("Formato: Desktop", relatorio);
        Assert.Contains("NUMERO_SERIE=ABC-1234", relatorio);
        Assert.Contains("RAM=16 GB", relatorio);
        Assert.Contains("GPU=Intel UHD 630 | NVIDIA T400", relatorio);
        Assert.Contains("ARMAZENAMENTO=768 GB", relatorio);
        Assert.Contains("SISTEMA_OPERACIONAL=Microsoft Windows 10 Pro 64 bits Build 19045", relatorio);
        // The detail sections hold what the PowerShell and cmd stand-ins printed.
        Assert.Contains("Get-CimInstance Win32_PhysicalMemory", relatorio);
        Assert.Contains("/c getmac /v", relatorio);
        Assert.Contains("/c systeminfo", relatorio);
        // Nothing listens on the free port where the upload points: the run ends in the failure message, and the
        // report is written all the same.
        Assert.Contains("Não foi possível enviar o inventário.", saida);
    }

    /// <summary>
    /// Answering 2 at the type question skips the format question. The declaration and the record
    /// leave out the serial and maker that the machine file holds, numeroSerie is sent as N/A, and
    /// the record is stored under the pessoal ID of the machine key.
    /// </summary>
    [Fact]
    public void PessoalGravaDeclaracaoSemHardwareEEnviaSoOSistema()
    {
        (string saida, string relatorio) = Execucao.Coletor(
            "João Souza\n2\n", Execucao.Maquina("SN-PESSOAL"), firebase.Host);

        Assert.DoesNotContain("formato do computador", saida);
        Assert.Contains("DECLARAÇÃO DE EQUIPAMENTO PESSOAL", relatorio);
        Assert.Contains("Colaborador: João Souza", relatorio);
        Assert.Contains("Sistema Operacional: Microsoft Windows 10 Pro 64 bits Build 19045", relatorio);
        Assert.DoesNotContain("SN-PESSOAL", relatorio);
        Assert.DoesNotContain("Dell", relatorio);

        Assert.Contains("Inventário enviado com sucesso!", saida);
        JsonElement registro = firebase.Ler("mapeamento", FirebaseLocal.Id("pessoal", ChaveDaMaquina)).Value;
        Assert.Equal("Pessoal", Texto(registro, "tipo"));
        Assert.Equal("N/A", Texto(registro, "numeroSerie"));
        Assert.False(registro.TryGetProperty("fabricante", out _));
        Assert.False(registro.TryGetProperty("origem", out _));
    }

    /// <summary>
    /// A serial of spaces only counts as absent, so the record ID comes from ChaveDaMaquina with
    /// the empresa prefix.
    /// </summary>
    [Fact]
    public void SerialEmBrancoFicaNaoDetectadoEChaveadoPelaMaquina()
    {
        (string _, string relatorio) = Execucao.Coletor(
            "Ana\n1\n1\n", Execucao.Maquina("   "), firebase.Host);

        Assert.Contains("NUMERO_SERIE=NAO_DETECTADO", relatorio);
        Assert.NotNull(firebase.Ler("mapeamento", FirebaseLocal.Id("empresa", ChaveDaMaquina)));
    }

    [Fact]
    public void PrimeiroEnvioCriaRegistroDaEmpresa()
    {
        (string saida, string _) = Execucao.Coletor(
            "Maria Silva\n1\n1\n", Execucao.Maquina(" sn-primeiro "), firebase.Host);

        Assert.Contains("Inventário enviado com sucesso!", saida);
        // Looking the record up under SN-PRIMEIRO shows that its ID is built from the serial after
        // trimming and upper-casing.
        JsonElement registro = firebase.Ler("mapeamento", FirebaseLocal.Id("empresa", "EMPRESA|SERIAL|SN-PRIMEIRO")).Value;
        Assert.Equal("SN-PRIMEIRO", Texto(registro, "numeroSerie"));
        Assert.Equal("Dell Inc.", Texto(registro, "fabricante"));
        Assert.Equal("Intel(R) Core(TM) i7-10700", Texto(registro, "cpu"));
        Assert.Equal("16 GB", Texto(registro, "ram"));
        Assert.Equal("coletor-exe", Texto(registro, "origem"));
        Assert.Equal("1.2.1", Texto(registro, "versaoColetor"));
        Assert.Contains("NUMERO_SERIE=SN-PRIMEIRO", Texto(registro, "relatorioRaw"));
    }

    [Fact]
    public void EnvioJaFeitoNaoCriaNada()
    {
        // The same machine again: its record is found by ID and left as it was.
        Execucao.Coletor("Maria Silva\n1\n1\n", Execucao.Maquina("SN-REPETIDO"), firebase.Host);
        string id = FirebaseLocal.Id("empresa", "EMPRESA|SERIAL|SN-REPETIDO");
        // Ler returns only the fields map, so this text is what must stay unchanged after the
        // second run.
        string antes = firebase.Ler("mapeamento", id).Value.GetRawText();

        (string saida, string _) = Execucao.Coletor("Maria Silva\n1\n1\n", Execucao.Maquina("SN-REPETIDO"), firebase.Host);

        Assert.Contains("Este computador já realizou o envio do inventário anteriormente.", saida);
        Assert.Equal(antes, firebase.Ler("mapeamento", id).Value.GetRawText());

        // The serial already stands in the history under another ID.
        firebase.Criar("historico_mapeamento", "registro_antigo", "SN-HISTORICO");

        (saida, _) = Execucao.Coletor("Maria Silva\n1\n1\n", Execucao.Maquina("SN-HISTORICO"), firebase.Host);

        Assert.Contains("Este computador já realizou o envio do inventário anteriormente.", saida);
        Assert.Null(firebase.Ler("mapeamento", FirebaseLocal.Id("empresa", "EMPRESA|SERIAL|SN-HISTORICO")));
    }

    /// <summary>
    /// Reads a field stored the Firestore way, as an object that holds its typed value; a field
    /// that is missing or not a string throws and fails the test.
    /// </summary>
    static string Texto(JsonElement registro, string campo)
    {
        return registro.GetProperty(campo).GetProperty("stringValue").GetString();
    }
}
