/*
 * Writes the model objects to XML by reflection and reads values from SEFAZ replies. Gerar creates
 * the root and calls Preencher, which visits public instance properties. Filho either formats a
 * simple value through Texto or recurses into Preencher for a complex one. Numbers and dates are
 * formatted with the invariant culture. Ler, LerInt and Elemento match elements by local name
 * only.
 */
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using Evvinor.Business.DFe.Servicos;

namespace Evvinor.Business.DFe.Xml;

/// <summary>
/// Grava os objetos do modelo no layout NF-e 4.00, na ordem em que as propriedades são declaradas.
/// Nome do elemento: o da propriedade com a inicial minúscula (cUF, xNome, vProd...), exceto siglas e
/// grupos de tributos, que ficam como estão (CNPJ, CFOP, ICMS00, PISAliq...), e [XmlElement]/[XmlAttribute].
/// "Versao" e "Id" são atributos. Nulos, textos vazios e zeros marcados com [DefaultValue(0d)] ficam de fora.
/// </summary>
public static class XmlModelo
{
    public const string NamespaceNFe = "http://www.portalfiscal.inf.br/nfe";

    /// <summary>
    /// Exact-name matches here keep the property name unchanged.
    /// </summary>
    private static readonly string[] MantemNome = ["CNPJ", "CPF", "IE", "CRT", "UF", "CEP", "NCM", "CEST", "CFOP", "CST", "CSOSN"];
    /// <summary>
    /// Prefix matches here keep names such as ICMSTot, PISAliq and NFe unchanged.
    /// </summary>
    private static readonly string[] Grupos = ["ICMS", "PIS", "COFINS", "IBSCBS", "NFe"];

    public static XmlDocument Gerar(object objeto)
    {
        var documento = new XmlDocument();
        var nome = objeto.GetType().Name;
        // For example, EnviNFe becomes enviNFe. Every element is created in NamespaceNFe.
        var raiz = documento.CreateElement(char.ToLowerInvariant(nome[0]) + nome[1..], NamespaceNFe);
        documento.AppendChild(raiz);
        Preencher(raiz, objeto);
        return documento;
    }

    private static void Preencher(XmlElement elemento, object objeto)
    {
        foreach (var propriedade in objeto.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Indexers and [XmlIgnore] properties are skipped.
            if (propriedade.GetIndexParameters().Length > 0 || propriedade.IsDefined(typeof(XmlIgnoreAttribute))) continue;
            var valor = propriedade.GetValue(objeto);
            if (valor is null) continue;
            var atributo = propriedade.GetCustomAttribute<XmlAttributeAttribute>()?.AttributeName;
            // An explicit [XmlAttribute] name wins. Otherwise Id stays Id and Versao becomes
            // versao.
            if (atributo is null && propriedade.Name is "Versao" or "Id") atributo = propriedade.Name == "Id" ? "Id" : "versao";
            if (atributo is not null)
            {
                elemento.SetAttribute(atributo, Texto(propriedade, valor));
                continue;
            }
            var nome = Nome(propriedade);
            // String is excluded because it is enumerable. Each item is written under the
            // property's name, and no DefaultValue check applies to items.
            if (valor is IEnumerable lista and not string)
            {
                foreach (var item in lista) Filho(elemento, nome, propriedade, item);
                continue;
            }
            // Equals compares the boxed values, so DefaultValue(0d) matches only a double 0, not
            // an int 0.
            if (propriedade.GetCustomAttribute<DefaultValueAttribute>()?.Value is { } padrao && Equals(padrao, valor)) continue;
            Filho(elemento, nome, propriedade, valor);
        }
    }

    private static void Filho(XmlElement pai, string nome, PropertyInfo propriedade, object valor)
    {
        // Texto returns null for a complex type, which triggers recursion. A string that is blank
        // after Trim gives "" and no element.
        var texto = EhSimples(valor.GetType()) ? Texto(propriedade, valor) : null;
        if (texto == "") return;
        var filho = pai.OwnerDocument.CreateElement(nome, NamespaceNFe);
        pai.AppendChild(filho);
        if (texto is null) Preencher(filho, valor);
        else filho.InnerText = texto;
    }

    private static string Nome(PropertyInfo propriedade)
    {
        var definido = propriedade.GetCustomAttribute<XmlElementAttribute>()?.ElementName;
        if (!string.IsNullOrEmpty(definido)) return definido;
        var nome = propriedade.Name;
        // XNome becomes xNome, CFOP and ICMSSN102 stay as they are, and GIBSCBS becomes gIBSCBS.
        return MantemNome.Contains(nome) || Grupos.Any(nome.StartsWith) ? nome : char.ToLowerInvariant(nome[0]) + nome[1..];
    }

    private static bool EhSimples(Type tipo) =>
        tipo.IsPrimitive || tipo.IsEnum || tipo == typeof(string) || tipo == typeof(decimal) || tipo == typeof(DateTimeOffset);

    private static string Texto(PropertyInfo propriedade, object valor)
    {
        var nome = propriedade.Name;
        // Arm order matters: UF and MeioPagamento are matched before the general Enum arm. For
        // example, a unit value of 1.5m becomes "1.50", and a double PICMS of 12 becomes
        // "12.0000".
        return valor switch
        {
            string texto => texto.Trim(),
            // Nos endereços a UF vai pela sigla; em cUF e cOrgao, pelo código IBGE.
            UFBrasil uf when nome == "UF" => uf.ToString(),
            MeioPagamento meio => ((int)meio).ToString("D2", CultureInfo.InvariantCulture),
            Enum codigo => Convert.ToInt32(codigo, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
            DateTimeOffset data => Data(data),
            // Quantidades com 4 casas e valores unitários com até 10.
            decimal numero => numero.ToString(nome.StartsWith('Q') ? "0.0000" : "0.00########", CultureInfo.InvariantCulture),
            // Alíquotas (pICMS, pRedBC...) e bases por quantidade com 4 casas; valores com 2.
            double numero => numero.ToString(Percentual(nome) ? "0.0000" : "0.00", CultureInfo.InvariantCulture),
            IFormattable numero => numero.ToString(null, CultureInfo.InvariantCulture),
            _ => valor.ToString() ?? ""
        };
    }

    /// <summary>
    /// PRedBC and PICMS count as rates, while VBC and Pag do not, since Pag's second letter is
    /// lowercase.
    /// </summary>
    private static bool Percentual(string nome) =>
        nome is "VAliqProd" or "QBCProd" || (nome.Length > 1 && nome[0] == 'P' && char.IsUpper(nome[1]));

    /// <summary>
    /// zzz writes the offset with a colon, such as -03:00.
    /// </summary>
    public static string Data(DateTimeOffset data) => data.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);

    /// <summary>
    /// Ler searches descendants only, not the node itself. It returns the first match in document
    /// order, or null when the node is null or nothing matches.
    /// </summary>
    public static string? Ler(XmlNode? no, string nome) =>
        no?.SelectSingleNode($".//*[local-name()='{nome}']")?.InnerText;

    /// <summary>
    /// Missing or non-numeric text gives 0.
    /// </summary>
    public static int LerInt(XmlNode? no, string nome) =>
        int.TryParse(Ler(no, nome), NumberStyles.Integer, CultureInfo.InvariantCulture, out var valor) ? valor : 0;

    /// <summary>
    /// Unlike Ler, Elemento also matches the node itself.
    /// </summary>
    public static XmlElement? Elemento(XmlNode? no, string nome) =>
        no?.SelectSingleNode($"descendant-or-self::*[local-name()='{nome}']") as XmlElement;
}
