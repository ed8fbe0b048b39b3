using System;

namespace Evvinor.Unidanfe.Configurations
{
    /// <summary>
    /// Classe para manter na memória, por um período, as configurações do UniDANFe
    /// </summary>
    public class ConfigurationScope : IDisposable
    {
        #region Properties

        /// <summary>
        /// Retorna as configurações que estão montadas na memória
        /// </summary>
        public UnidanfeConfiguration Current { get; private set; }
        #endregion Properties

        #region Contructors

        /// <summary>
        /// Construtor simples
        /// </summary>
        /// <param name="configuration">Objeto de configuração para manter na memória</param>
        public ConfigurationScope(UnidanfeConfiguration configuration)
        {
            Current = configuration;
        }

        /// <summary>
        /// Método para ser chamado nos casos onde foi montado as configurações com o "using
        /// </summary>
        public void Dispose()
        {
            Current = null;
        }
        #endregion Contructors
    }
}
