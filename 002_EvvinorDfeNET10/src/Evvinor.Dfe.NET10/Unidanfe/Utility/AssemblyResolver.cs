using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Evvinor.Unidanfe
{
    /// <summary>
    /// Classe responsável por fazer o carregamento das assemblies do UniDANFe em tempo de execução.
    /// </summary>
    public static class AssemblyResolver
    {
        /// <summary>
        /// Método responsável por carregar a assembly de acordo com o caminho informado.
        /// </summary>
        /// <param name="path">Caminho do arquivo da assembly</param>
        /// <returns>Assembly carregada</returns>
        private static Assembly AssemblyResolve(string path)
        {
            try
            {
                var fileInfo = new FileInfo(path);

                if (fileInfo.Exists)
                {
                    return Assembly.LoadFile(fileInfo.FullName);
                }
            }
            catch
            {
                // ignored
            }

            return null;
        }

        /// <summary>
        /// Obtém o diretório raiz do local da dll em execução
        /// </summary>
        /// <returns></returns>
        private static string GetCodeBaseDirectory()
        {
            var dir = Assembly.GetExecutingAssembly().CodeBase;

            if (string.IsNullOrWhiteSpace(dir))
            {
                return @"";
            }

            var uri = new UriBuilder(dir);
            // CodeBase is a file URI, so the path is unescaped before the folder is taken. For
            // example, %20 becomes a space.
            var path = Uri.UnescapeDataString(uri.Path);

            return Path.GetDirectoryName(path);
        }

        /// <summary>
        /// Método responsável por fazer o carregamento da assembly em tempo de execução.
        /// Basta informar o nome do arquivo dll que tem que carregar, sem a extensão.
        /// O nome do arquivo tem que estar na mesma pasta da assembly que está sendo
        /// executada.
        /// </summary>
        /// <param name="sender">Objeto que conta qual Domain está sendo utilizado</param>
        /// <param name="args">Propriedades complementares do tipo ResolveEventArgs</param>
        /// <returns>Assembly que está sendo carregada</returns>
        public static Assembly AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                var parts = args?.Name?.Split(',');
                if (parts?.Length > 0)
                {
                    var fileName = parts.FirstOrDefault();

                    // Locations are tried in this order and the first existing file wins: the
                    // AppDomain relative search path, then this assembly's folder, then the
                    // working directory. A null search path leaves a bare file name, which
                    // resolves against the working directory.
                    var assembly = AssemblyResolve(Path.Combine(AppDomain.CurrentDomain.RelativeSearchPath ?? "", $"{fileName}.dll"));

                    if (assembly != null)
                    {
                        return assembly;
                    }

                    assembly = AssemblyResolve(Path.Combine(GetCodeBaseDirectory(), $"{fileName}.dll"));

                    if (assembly != null)
                    {
                        return assembly;
                    }

                    assembly = AssemblyResolve(Path.Combine(Directory.GetCurrentDirectory(), $"{fileName}.dll"));

                    if (assembly != null)
                    {
                        return assembly;
                    }
                }
            }
            catch
            {
                // ignored
            }

            // Null tells the runtime this handler could not resolve the name, so its usual load
            // failure follows.
            return null;
        }
    }
}
