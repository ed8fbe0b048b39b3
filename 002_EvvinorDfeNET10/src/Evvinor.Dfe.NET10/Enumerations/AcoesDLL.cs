namespace Evvinor.Unidanfe.Enumerations;

/// <summary>Ações do console do UniDANFe (o nome em minúsculas é o comando, ver AcoesDLLExtensions).</summary>
public enum AcoesDLL
{
    Dfe,
    Envia_Email,
    EmailExt,
    Configurar,
    Emails,
    Licencas,
    InfoContasEmail,
    ContaEmail
}
