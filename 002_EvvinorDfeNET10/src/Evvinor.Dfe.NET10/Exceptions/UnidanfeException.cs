using System;

namespace Evvinor.Unidanfe.Exceptions
{
    /// <summary>
    /// Exceção que ocorre quando o UniDANFe recebe alguma mensagem de erro de seus processos
    /// </summary>
    public class UnidanfeException : Exception
    {
        #region Public Constructors

        /// <summary>
        /// Construtor simples
        /// </summary>
        /// <param name="message">Mensagem de erro</param>
        public UnidanfeException(string message) : base(message)
        {
        }

        /// <summary>
        /// Construtor simples
        /// </summary>
        public UnidanfeException()
        {
        }

        #endregion Public Constructors
    }
}
