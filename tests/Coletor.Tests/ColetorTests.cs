using Xunit;

public class ColetorTests
{
    [Fact]
    public void EmpresaPerguntaDeNovoEGravaRelatorioDaMaquina()
    {
        (string saida, string relatorio) = Execucao.Coletor(
            "\nMaria Silva\n3\n1\n2\n", Execucao.Maquina(" abc-12/34 "), Execucao.HostSemServico());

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
        // Nothing listens where the upload points: the run ends in the failure message, and the
        // report is written all the same.
        Assert.Contains("Não foi possível enviar o inventário.", saida);
    }

    [Fact]
    public void PessoalGravaDeclaracaoSemHardware()
    {
        (string saida, string relatorio) = Execucao.Coletor(
            "João Souza\n2\n", Execucao.Maquina("SN-PESSOAL"), Execucao.HostSemServico());

        Assert.DoesNotContain("formato do computador", saida);
        Assert.Contains("DECLARAÇÃO DE EQUIPAMENTO PESSOAL", relatorio);
        Assert.Contains("Colaborador: João Souza", relatorio);
        Assert.Contains("Sistema Operacional: Microsoft Windows 10 Pro 64 bits Build 19045", relatorio);
        Assert.DoesNotContain("SN-PESSOAL", relatorio);
        Assert.DoesNotContain("Dell", relatorio);
    }

    [Fact]
    public void SerialEmBrancoFicaNaoDetectado()
    {
        (string _, string relatorio) = Execucao.Coletor(
            "Ana\n1\n1\n", Execucao.Maquina("   "), Execucao.HostSemServico());

        Assert.Contains("NUMERO_SERIE=NAO_DETECTADO", relatorio);
    }
}
