using System.Xml.Serialization;

namespace Evvinor.Unidanfe.Shared.Model.Information
{
    [XmlRoot(ElementName = "contaEmail")]
    public class ContaEmail
    {
        #region Properties

        /// <summary>
        /// Apelido da conta
        /// </summary>
        [XmlElement(ElementName = "apelido")]
        public string Apelido { get; set; }

        /// <summary>
        /// Autenticar o SMTP
        /// </summary>
        [XmlIgnore]
        public bool AutenticarSMTP
        {
            get { return AutenticarSMTPField == 1 ? true : false; }
            set { AutenticarSMTPField = value == true ? 1 : 0; }
        }

        /// <summary>
        /// Autenticar o SMTP
        /// </summary>
        [XmlElement(ElementName = "autenticarSMTP")]
        public int AutenticarSMTPField { get; set; }

        /// <summary>
        /// Conta
        /// </summary>
        [XmlElement(ElementName = "conta")]
        public string Conta { get; set; }

        /// <summary>
        /// E-mail
        /// </summary>
        [XmlElement(ElementName = "email")]
        public string Email { get; set; }

        /// <summary>
        /// Endereço de resposta
        /// </summary>
        [XmlElement(ElementName = "enderecoResposta")]
        public object EnderecoResposta { get; set; }

        /// <summary>
        /// Mensagem de erro
        /// </summary>
        [XmlElement(ElementName = "erro")]
        public string Erro { get; set; }

        /// <summary>
        /// Id da conta
        /// </summary>
        [XmlAttribute(AttributeName = "id")]
        public int Id { get; set; }

        /// <summary>
        /// Nome
        /// </summary>
        [XmlElement(ElementName = "nome")]
        public object Nome { get; set; }

        /// <summary>
        /// Conta padrão
        /// </summary>
        [XmlIgnore]
        public bool Padrao
        {
            get { return PadraoField == "Sim" ? true : false; }
            set { PadraoField = value == true ? "Sim" : "Não"; }
        }

        /// <summary>
        /// Conta padrão
        /// </summary>
        [XmlElement(ElementName = "padrao")]
        public string PadraoField { get; set; }

        /// <summary>
        /// Porta do POP
        /// </summary>
        [XmlElement(ElementName = "portaPOP")]
        public int PortaPOP { get; set; }

        /// <summary>
        /// Porta do SMTP
        /// </summary>
        [XmlElement(ElementName = "portaSMTP")]
        public int PortaSMTP { get; set; }

        /// <summary>
        /// Servidor do POP
        /// </summary>
        [XmlElement(ElementName = "servidorPOP")]
        public string ServidorPOP { get; set; }

        /// <summary>
        /// Servidor do SMTP
        /// </summary>
        [XmlElement(ElementName = "servidorSMTP")]
        public string ServidorSMTP { get; set; }

        #endregion Properties
    }
}
