using Evvinor.Unidanfe.Enumerations;

namespace Evvinor.Unidanfe.Configurations;

/// <summary>
/// Pedido ao UniDANFe: o documento a imprimir/visualizar e como. Gravado em JSON na fila do console.
/// </summary>
public class UnidanfeConfiguration
{
    /// <summary>Caminho do XML, ou o próprio conteúdo XML (gravado num arquivo temporário antes do envio).</summary>
    public string Arquivo { get; set; }
    public bool Visualizar { get; set; }
    public bool Imprimir { get; set; }
    /// <summary>Nome da impressora; "padrao" usa a impressora padrão.</summary>
    public string Impressora { get; set; } = "padrao";
    public int Copias { get; set; } = 1;
    /// <summary>Pasta da configuração do UniDANFe; vazia usa Evvinor_EXE ao lado do console.</summary>
    public string PastaConfiguracao { get; set; }
    public bool WaitProcess { get; set; }
    /// <summary>Largura da bobina da NFC-e em milímetros (58 ou 80).</summary>
    public int? LarguraBobina { get; set; }
    public AcoesDLL AcaoDLL { get; set; } = AcoesDLL.Dfe;
}
