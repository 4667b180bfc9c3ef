/// <summary>
/// The data collected from one machine: filled by ColetarInventarioEmpresa or
/// ColetarInventarioPessoal, then read by the reports, the ID code and the upload.
/// </summary>
class Inventario
{
    public string Colaborador { get; set; }
    public string Tipo { get; set; }
    public string Formato { get; set; }
    public string NumeroSerie { get; set; }
    public string Fabricante { get; set; }
    public string Modelo { get; set; }
    public string Cpu { get; set; }
    public string Ram { get; set; }
    public string Gpu { get; set; }
    public string Armazenamento { get; set; }
    public string SistemaOperacional { get; set; }
    public string NomeComputador { get; set; }
    public string UsuarioLogado { get; set; }
    public string VersaoColetor { get; set; }
    public string RelatorioRaw { get; set; }
    public string IdentificadorEquipamento { get; set; }
}
