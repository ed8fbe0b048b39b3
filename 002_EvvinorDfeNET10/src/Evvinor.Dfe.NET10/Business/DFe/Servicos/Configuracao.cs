using System.Security.Cryptography.X509Certificates;

namespace Evvinor.Business.DFe.Servicos;

/// <summary>
/// Configuração de um serviço da SEFAZ: documento, ambiente, UF, certificado e CSC.
/// O endereço dos serviços vem da variável de ambiente PDV_SEFAZ_URL, um caminho por serviço.
/// </summary>
public class Configuracao
{
    public TipoDFe TipoDFe { get; set; } = TipoDFe.NFe;
    public TipoAmbiente TipoAmbiente { get; set; } = TipoAmbiente.Homologacao;
    public TipoEmissao TipoEmissao { get; set; } = TipoEmissao.Normal;
    public int CodigoUF { get; set; }
    /// <summary>Arquivo .pfx do certificado A1.</summary>
    public string CertificadoArquivo { get; set; } = "";
    public string CertificadoSenha { get; set; } = "";
    /// <summary>Certificado já carregado (A3 do repositório do Windows); quando vazio, o A1 do arquivo é carregado.</summary>
    public X509Certificate2? CertificadoDigital { get; set; }
    public string CSC { get; set; } = "";
    public int CSCIDToken { get; set; }
    /// <summary>Tempo limite da conexão com a SEFAZ, em milissegundos.</summary>
    public int TimeOutWebServiceConnect { get; set; } = 60000;

    private X509Certificate2? certificadoA1;

    internal X509Certificate2 Certificado()
    {
        if (CertificadoDigital is not null) return CertificadoDigital;
        if (certificadoA1 is not null) return certificadoA1;
        if (string.IsNullOrWhiteSpace(CertificadoArquivo) || !File.Exists(CertificadoArquivo))
            throw new InvalidOperationException("Certificado digital não encontrado: " + CertificadoArquivo);
        return certificadoA1 = X509CertificateLoader.LoadPkcs12FromFile(CertificadoArquivo, CertificadoSenha,
            X509KeyStorageFlags.Exportable | X509KeyStorageFlags.EphemeralKeySet);
    }

    internal static string EnderecoBase()
    {
        var url = Environment.GetEnvironmentVariable("PDV_SEFAZ_URL");
        if (string.IsNullOrWhiteSpace(url))
            throw new InvalidOperationException("Endereço dos serviços da SEFAZ não configurado (variável PDV_SEFAZ_URL).");
        return url.Trim().TrimEnd('/');
    }
}
