using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Evvinor.Unidanfe.Configurations;
using Evvinor.Unidanfe.Exceptions;
using Evvinor.Unidanfe.Shared.Model.Information;
using Evvinor.Unidanfe.Utility;

namespace Evvinor.Unidanfe
{
    /// <summary>
    /// Classe que faz as chamadas aos Executáveis do UniDANFe.
    /// </summary>
    [ComVisible(false)]
    public static class UnidanfeServices
    {
        #region Private fields

        /// <summary>
        /// Indica que foi inicializado o AssemblyResolver
        /// </summary>
        private static bool assemblyResolverRegistered;
        /// <summary>
        /// Per-stream cap on captured process output, 1,048,576 characters.
        /// </summary>
        private const int MaxProcessOutputChars = 1024 * 1024;
        private static readonly object tempCleanupLock = new object();
        /// <summary>
        /// Holds the next allowed cleanup time per temp folder. Keys ignore case, matching Windows
        /// path comparison.
        /// </summary>
        private static readonly Dictionary<string, DateTime> tempCleanupUtcByDirectory =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        internal const string DfeQueueFilePattern = "Evvinor.Unidanfe.Console_Dfe_*.json";
        internal const string DirectCommandFilePattern = "Evvinor.Unidanfe.Command_*.json";

        /// <summary>
        /// Inicializar o processo
        /// </summary>
        private static void Initialize()
        {
            if (!Initialized)
            {
                // Registra o AssemblyResolver somente uma vez, independentemente do
                // valor de Initialized, que é redefinido a cada mudança de diretório.
                if (!assemblyResolverRegistered)
                {
                    AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolver.AssemblyResolve;

                    assemblyResolverRegistered = true;
                }

                //Extrai a assembly de dentro da própria Assembly
                EmbeddedAssembly.Load();

                Initialized = true;
            }
        }

        private static void DeleteFileIfExists(string fileName)
        {
            try
            {
                if (File.Exists(fileName))
                {
                    File.Delete(fileName);
                }
            }
            catch
            {
                // Limpeza oportunística nunca deve quebrar o fluxo principal.
            }
        }

        /// <summary>
        /// Runs at most once per hour per folder. The next allowed time is stored under the lock
        /// before scanning, so concurrent callers skip instead of scanning the same folder.
        /// Example: a run at 10:00 blocks further runs until 11:00.
        /// </summary>
        private static void TryCleanupOldTempFiles(string pastaTemp)
        {
            try
            {
                var utcNow = DateTime.UtcNow;
                lock (tempCleanupLock)
                {
                    DateTime nextCleanupUtc;
                    if (tempCleanupUtcByDirectory.TryGetValue(pastaTemp, out nextCleanupUtc) &&
                        nextCleanupUtc > utcNow)
                    {
                        return;
                    }

                    tempCleanupUtcByDirectory[pastaTemp] = utcNow.AddHours(1);
                }

                var directory = new DirectoryInfo(pastaTemp);
                if (!directory.Exists)
                {
                    return;
                }

                // Only files last written 24 hours or more ago are removed. This covers queue
                // files, command files, their .err files and inline DFe content files.
                var cutoffUtc = utcNow.AddHours(-24);
                var filesToCleanup = directory
                    .GetFiles("Evvinor.Unidanfe.Console_*.json")
                    .Concat(directory.GetFiles("Evvinor.Unidanfe.Console_*.json.err"))
                    .Concat(directory.GetFiles(UnidanfeServices.DirectCommandFilePattern))
                    .Concat(directory.GetFiles("Evvinor.Unidanfe.Command_*.json.err"))
                    .Concat(directory.GetFiles("*-dfe.xml"));

                foreach (var file in filesToCleanup)
                {
                    if (file.LastWriteTimeUtc <= cutoffUtc)
                    {
                        DeleteFileIfExists(file.FullName);
                    }
                }
            }
            catch
            {
                // Limpeza oportunística nunca deve quebrar o fluxo principal.
            }
        }

        /// <summary>
        /// Keeps only the newest MaxProcessOutputChars characters and drops from the start.
        /// Example: at 1,048,600 characters the first 24 are removed. A truncated stream can lose
        /// the opening &lt;UnidanfeResult&gt; tag.
        /// </summary>
        private static void AppendLimited(StringBuilder builder, string value, ref bool truncated)
        {
            // Empty lines are not recorded.
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            builder.AppendLine(value);
            if (builder.Length > MaxProcessOutputChars)
            {
                builder.Remove(0, builder.Length - MaxProcessOutputChars);
                truncated = true;
            }
        }

        /// <summary>
        /// Obtém o nome do mutex do Monitor a partir da pasta temporária.
        /// </summary>
        private static string GetConsoleMonitorMutexName(string pastaTemp)
        {
            // 64-bit FNV-1a over the UTF-8 bytes of the normalized path. Mutex names cannot
            // contain backslashes beyond the namespace prefix, so the path is reduced to 16 hex
            // digits.
            const ulong fnvOffsetBasis = 14695981039346656037;
            const ulong fnvPrime = 1099511628211;

            var hash = fnvOffsetBasis;
            // The path is made full, its trailing separator is dropped and it is upper-cased. This
            // way "c:\App\tmp\" and "C:\APP\TMP" map to one mutex and share one Monitor.
            var normalizedPath = Path
                .GetFullPath(pastaTemp)
                .TrimEnd(Path.DirectorySeparatorChar)
                .ToUpperInvariant();
            foreach (var value in Encoding.UTF8.GetBytes(normalizedPath))
            {
                hash ^= value;
                hash *= fnvPrime;
            }

            // The Global prefix makes the name visible across all sessions on the machine, so
            // every process using this temp folder sees the same Monitor.
            return "Global\\Evvinor.Unidanfe.Console.Monitor." + hash.ToString("X16");
        }

        private static string GetConsoleMonitorStartMutexName(string pastaTemp)
        {
            // A separate mutex serializes starters and is distinct from the one the Monitor holds.
            return GetConsoleMonitorMutexName(pastaTemp) + ".Start";
        }

        /// <summary>
        /// Verifica se o Monitor já ocupa a fila exclusiva desta pasta temporária.
        /// </summary>
        private static bool IsConsoleMonitorRunning(string pastaTemp)
        {
            // Returns true while some process owns the named mutex. A missing mutex means no
            // Monitor. Access denied means the mutex exists under another account, so the Monitor
            // is treated as running.
            try
            {
                using (var mutex = Mutex.OpenExisting(GetConsoleMonitorMutexName(pastaTemp)))
                {
                    if (mutex.WaitOne(0))
                    {
                        // Esta consulta prévia não pode conquistar a posse. Se conseguiu adquirir,
                        // o Monitor já terminou entre a abertura e o teste e deve ser considerado ausente.
                        mutex.ReleaseMutex();
                        return false;
                    }

                    return true;
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                return false;
            }
            catch (AbandonedMutexException)
            {
                // Um mutex abandonado indica que o Monitor não está mais em execução.
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Starts at most one Monitor per temp folder. The running check is repeated after the
        /// start mutex is taken, so callers that raced past the first check do not launch a second
        /// Monitor.
        /// </summary>
        private static void EnsureConsoleMonitorStarted(string pastaTemp)
        {
            if (IsConsoleMonitorRunning(pastaTemp))
            {
                return;
            }

            using (var startMutex = new Mutex(false, GetConsoleMonitorStartMutexName(pastaTemp)))
            {
                var startLockAcquired = false;

                try
                {
                    // If the lock is not obtained within 10 s, nothing is started, and a waiting
                    // caller retries on its next periodic check.
                    startLockAcquired = startMutex.WaitOne(TimeSpan.FromSeconds(10));
                    if (!startLockAcquired || IsConsoleMonitorRunning(pastaTemp))
                    {
                        return;
                    }

                    // The folder is quoted so that a path with spaces arrives as one argument.
                    var processStartInfo = new ProcessStartInfo(
                        Path.Combine(EmbeddedAssembly.CurrentDirectory, "Evvinor.Unidanfe.Console.exe"))
                    {
                        UseShellExecute = false,
                        RedirectStandardInput = false,
                        RedirectStandardError = false,
                        RedirectStandardOutput = false,
                        CreateNoWindow = true,
                        WorkingDirectory = EmbeddedAssembly.CurrentDirectory,
                        Arguments = "--monitor \"" + pastaTemp + "\""
                    };

                    Process.Start(processStartInfo);

                    // Aguarda o Monitor abrir o Mutex depois de inicializar.
                    for (var retry = 0; retry < 50; retry++)
                    {
                        if (IsConsoleMonitorRunning(pastaTemp))
                        {
                            return;
                        }

                        // Polls up to 50 × 100 ms, about 5 s. Returning without the Monitor
                        // visible is not an error here.
                        Thread.Sleep(100);
                    }
                }
                finally
                {
                    if (startLockAcquired)
                    {
                        try { startMutex.ReleaseMutex(); } catch { }
                    }
                }
            }
        }

        private static string GetQueuedConsoleFileErrorName(string fileName)
        {
            return fileName + ".err";
        }

        /// <summary>
        /// Cria o arquivo da fila com prefixo identificando a ação solicitada.
        /// </summary>
        internal static string GetConsoleConfigurationFileName(string pastaTemp, Evvinor.Unidanfe.Enumerations.AcoesDLL action)
        {
            // The prefix follows the action, so Dfe queue files match DfeQueueFilePattern and
            // other commands match DirectCommandFilePattern. The GUID in N format is 32 hex
            // digits, so concurrent calls never share a file.
            var prefix = action == Evvinor.Unidanfe.Enumerations.AcoesDLL.Dfe
                ? "Evvinor.Unidanfe.Console_Dfe_"
                : "Evvinor.Unidanfe.Command_";

            return Path.Combine(pastaTemp, $"{prefix}{Guid.NewGuid():N}.json");
        }

        /// <summary>
        /// Verifica se o arquivo informado é um arquivo de fila de DFe.
        /// </summary>
        internal static bool IsDfeQueueFile(string fileName)
        {
            try
            {
                // Decides by file content, not by name. Only readable JSON whose AcaoDLL is Dfe
                // qualifies. A missing file or JSON null yields false.
                return !string.IsNullOrWhiteSpace(fileName) &&
                    File.Exists(fileName) &&
                    Newtonsoft.Json.JsonConvert
                        .DeserializeObject<UnidanfeConfiguration>(File.ReadAllText(fileName))
                        ?.AcaoDLL == Evvinor.Unidanfe.Enumerations.AcoesDLL.Dfe;
            }
            catch
            {
                // Arquivos sem JSON válido não são considerados arquivos de fila de DFe.
                return false;
            }
        }

        /// <summary>
        /// Contract with the Monitor: the queue file disappears once it is processed, and a sibling
        /// ".err" file holding the message appears on failure. The error file is checked first, so
        /// a failed item whose queue file is already gone is still reported as an error. Polls
        /// every 100 ms and waits at most two hours.
        /// </summary>
        private static void WaitQueuedConsoleFileProcessed(string fileName, string pastaTemp)
        {
            var errorFileName = GetQueuedConsoleFileErrorName(fileName);
            var startedUtc = DateTime.UtcNow;
            // MinValue makes the first loop iteration check the Monitor immediately.
            var nextReadinessCheckUtc = DateTime.MinValue;

            while (true)
            {
                if (File.Exists(errorFileName))
                {
                    var errorMessage = File.ReadAllText(errorFileName);
                    // The error file is consumed before throwing, so the same failure is reported
                    // only once.
                    DeleteFileIfExists(errorFileName);
                    throw new UnidanfeException(errorMessage);
                }

                if (!File.Exists(fileName))
                {
                    return;
                }

                // Limite máximo de espera pelo processamento do arquivo.
                if (DateTime.UtcNow - startedUtc > TimeSpan.FromHours(2))
                {
                    throw new UnidanfeException(
                        "Tempo limite excedido aguardando o processamento do arquivo '" + fileName + "' pelo monitor do UniDANFe.");
                }

                // Verifica a cada 5 s se o Monitor está em execução e, se não estiver, inicia novamente.
                if (DateTime.UtcNow >= nextReadinessCheckUtc)
                {
                    nextReadinessCheckUtc = DateTime.UtcNow.AddSeconds(5);
                    // Restarts the Monitor if it stopped while this file was still queued.
                    // EnsureConsoleMonitorStarted can return without the Monitor visible, so this
                    // check repeats every 5 s.
                    if (!IsConsoleMonitorRunning(pastaTemp))
                    {
                        EnsureConsoleMonitorStarted(pastaTemp);
                    }
                }

                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Executar o processo do UniDANFe
        /// </summary>
        /// <param name="configuration">Configuração UniDANFE que será utilizada</param>
        /// <param name="action">Código da ação a ser realizada (Ver tabela de ação)</param>
        internal static void Execute(UnidanfeConfiguration configuration, Enumerations.AcoesDLL action) => Execute(configuration, action, out _);

        /// <summary>
        /// Executa o processo do UniDANFe e obtém o retorno de textos do WebService
        /// </summary>
        /// <param name="configuration">Configuração UniDANFE que será utilizada</param>
        /// <param name="action">Código da ação a ser realizada (Ver tabela de ação)</param>
        /// <param name="result">Retorno dos textos obtidos do WebService</param>
        internal static void Execute(UnidanfeConfiguration configuration, Enumerations.AcoesDLL action, out object result)
        {
            result = null;

            // Runs before the steps below, all of which use EmbeddedAssembly.CurrentDirectory.
            Initialize();

            //Configurar a ação que será executada
            configuration.AcaoDLL = action;

            //Garantir um arquivo para ser lido, nos casos que o conteúdo é informado via string (TAG)
            EnsureArquivoDFe(configuration);

            //Pasta onde será gravado os arquivos para serem utilizados no modo Console
            var pastaTemp = DefinirPastaTemp(configuration, EmbeddedAssembly.CurrentDirectory);
            // Cleanup is opportunistic and throttled, and its failures never stop the call.
            TryCleanupOldTempFiles(pastaTemp);

            //Gravar o objeto de configuração em um arquivo para ser lido pelo executável
            var arquivoConfigFile = new FileInfo(GetConsoleConfigurationFileName(pastaTemp, action));
            // Clears any stale error file under this name, so the waiter cannot read an old
            // failure as this request's failure.
            DeleteFileIfExists(GetQueuedConsoleFileErrorName(arquivoConfigFile.FullName));
            // The action is stored in this file and read back by IsDfeQueueFile, so AcaoDLL must
            // be set before this write. Null properties are left out of the JSON.
            File.WriteAllText(arquivoConfigFile.FullName,
                Newtonsoft.Json.JsonConvert.SerializeObject(configuration, new Newtonsoft.Json.JsonSerializerSettings()
                {
                    NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                }));

            //Executar o processo do UniDANFe

            // Arquivos DFe são consumidos somente pelo Monitor.
            if (action == Enumerations.AcoesDLL.Dfe) //Console
            {
                // The file is written before the Monitor is ensured, so a Monitor started now
                // finds it. Without WaitProcess the call returns once the item is queued, and a
                // failure then shows only in the .err file.
                EnsureConsoleMonitorStartedAction(pastaTemp);

                if (configuration.WaitProcess)
                {
                    WaitQueuedConsoleFileProcessedAction(arquivoConfigFile.FullName, pastaTemp);
                }
            }
            else //DLL_Gerenciamento
            {
                #region Iniciar o processo

                // Output is redirected only when waiting, because only then are the pipes drained,
                // and a redirected pipe left unread can fill and block the child. Arguments are
                // the quoted configuration file path followed by the action code.
                var processStartInfo =
                    new ProcessStartInfo(Path.Combine(EmbeddedAssembly.CurrentDirectory, "Evvinor.Unidanfe.Console.exe"))
                    {
                        //Defini as propriedades para executar o processo
                        UseShellExecute = false,
                        RedirectStandardInput = false,
                        RedirectStandardError = configuration.WaitProcess,
                        RedirectStandardOutput = configuration.WaitProcess,
                        CreateNoWindow = true,
                        WorkingDirectory = EmbeddedAssembly.CurrentDirectory,

                        //Passar os parametros que o processo deve executar
                        Arguments = "\"" + arquivoConfigFile.FullName + "\" " + action.ToAction(),
                    };

                var outputMessage = "";
                var processStarted = false;

                try
                {
                    using (Process processo = new Process())
                    {
                        processo.StartInfo = processStartInfo;

                        #region Aguardar o processo

                        if (configuration.WaitProcess)
                        {
                            var errorBuilder = new StringBuilder();
                            var outputBuilder = new StringBuilder();
                            var errorTruncated = false;
                            var outputTruncated = false;
                            var errorLock = new object();
                            var outputLock = new object();

                            using (var outputWaitHandle = new ManualResetEvent(false))
                            using (var errorWaitHandle = new ManualResetEvent(false))
                            {
                                // Os pipes são drenados até o fim para não bloquear o processo.
                                processo.OutputDataReceived += (sender, e) => {
                                    if (e.Data == null)
                                    {
                                        outputWaitHandle.Set();
                                    }
                                    else
                                    {
                                        lock (outputLock) { AppendLimited(outputBuilder, e.Data, ref outputTruncated); }
                                    }
                                };
                                processo.ErrorDataReceived += (sender, e) => {
                                    if (e.Data == null)
                                    {
                                        errorWaitHandle.Set();
                                    }
                                    else
                                    {
                                        lock (errorLock) { AppendLimited(errorBuilder, e.Data, ref errorTruncated); }
                                    }
                                };

                                //Iniciar o processo para ser informado o conteúdo na variavel output e erro
                                processStarted = processo.Start();
                                // Asynchronous reads begin right after Start, so neither stdout
                                // nor stderr blocks while the other fills.
                                processo.BeginOutputReadLine();
                                processo.BeginErrorReadLine();
                                processo.WaitForExit();
                                // A null Data marks the end of a stream. Each handle waits at most
                                // 5 s, after which whatever was captured is used.
                                outputWaitHandle.WaitOne(TimeSpan.FromSeconds(5));
                                errorWaitHandle.WaitOne(TimeSpan.FromSeconds(5));

                                string errorOutput;
                                string regularOutput;
                                lock (errorLock) { errorOutput = errorBuilder.ToString(); }
                                lock (outputLock) { regularOutput = outputBuilder.ToString(); }

                                if (!string.IsNullOrWhiteSpace(errorOutput)) //Ocorreu algum erro no processo
                                {
                                    // The combined text is an optional "ERROR: ..." line, then
                                    // "OUTPUT: ...", then a warning if either stream was
                                    // truncated.
                                    outputMessage = "ERROR: " + errorOutput + Environment.NewLine;
                                }

                                outputMessage += "OUTPUT: " + regularOutput;
                                if (errorTruncated || outputTruncated)
                                {
                                    outputMessage += Environment.NewLine + "WARNING: Saída do processo limitada a " + MaxProcessOutputChars.ToString() + " caracteres por stream.";
                                }

                                // The result is taken from the combined text, so a tag in the
                                // error stream is found before one in the regular output.
                                result = ExtractUnidanfeResult(outputMessage);

                                var exitCode = processo.ExitCode;
                                if (exitCode != 0)
                                {
                                    // A nonzero exit code fails the call, with the full captured
                                    // text and the code appended.
                                    throw new UnidanfeException(outputMessage + Environment.NewLine + "ErrorCode:" + exitCode);
                                }
                            }
                        }
                        else //Não aguardar o processo
                        {
            #endregion
                            processStarted = processo.Start();
                        }

                        processo.Close();
                    }
                }
                catch
                {
                    // The configuration file is removed only when the process never started. Once
                    // the process has started, the file is left for it to read.
                    if (!processStarted)
                    {
                        DeleteFileIfExists(arquivoConfigFile.FullName);
                    }

                    throw;
                }

                #endregion
            }
        }

        /// <summary>
        /// Ação que garante que o Monitor esteja em execução.
        /// </summary>
        internal static Action<string> EnsureConsoleMonitorStartedAction = EnsureConsoleMonitorStarted;

        /// <summary>
        /// Ação que aguarda o processamento do arquivo da fila pelo Monitor.
        /// </summary>
        internal static Action<string, string> WaitQueuedConsoleFileProcessedAction = WaitQueuedConsoleFileProcessed;

        /// <summary>
        /// Indica se a inicialização do UniDANFE foi realizado
        /// </summary>
        public static bool Initialized { get; private set; }

        /// <summary>
        /// Configurar o serviço de comunicação com o Unidanfe
        /// </summary>
        /// <param name="directory">Diretório onde está instalado o UniDANFe</param>
        public static void ConfigureService(string directory)
        {
            // The directory is set before Initialized is cleared, so the forced Initialize loads
            // embedded assemblies for the new folder.
            EmbeddedAssembly.CurrentDirectory = directory;
            Initialized = false;
            Initialize();
        }

        /// <summary>
        /// Faz a preparação do objeto UnidanfeServices para uso trazendo todas
        /// as dependências de dll
        /// </summary>
        public static void Prepare()
        {
            Initialize();
        }

        /// <summary>
        /// Iniciar o disparo da fila de e-mail
        /// </summary>
        public static void DisparaEmail()
        {
            DisparaEmail(string.Empty);
        }

        /// <summary>
        /// Iniciar o disparo da fila de e-mail
        /// </summary>
        /// <param name="pastaConfiguracao">Pasta onde está o arquivo de configuração</param>
        public static void DisparaEmail(string pastaConfiguracao)
        {
            // A blank folder leaves PastaConfiguracao unset, so the temp folder falls back to one
            // under the install directory.
            var configuration = new UnidanfeConfiguration();
            if (!string.IsNullOrWhiteSpace(pastaConfiguracao))
            {
                configuration.PastaConfiguracao = pastaConfiguracao;
            }

            Evvinor.Unidanfe.UnidanfeServices.Execute(configuration, Enumerations.AcoesDLL.Envia_Email);
        }

        /// <summary>
        /// Enviar e-mail usando o UniDANFe
        /// </summary>
        /// <param name="configuration">Objeto de configuração com a mensagem a ser enviada</param>
        public static void EnviarEmail(UnidanfeConfiguration configuration)
        {
            Evvinor.Unidanfe.UnidanfeServices.Execute(configuration, Enumerations.AcoesDLL.EmailExt);
        }

        /// <summary>
        /// Execução de uma configuração
        /// </summary>
        /// <param name="configuration">Objeto com as configurações para o Unidanfe</param>
        public static void Execute(UnidanfeConfiguration configuration) => Evvinor.Unidanfe.UnidanfeServices.Execute(configuration, Enumerations.AcoesDLL.Dfe);

        /// <summary>
        /// Exibir a tela de configuração do UniDANFe 
        /// </summary>
        public static void ShowConfigurationScreen()
        {
            ShowConfigurationScreen("");
        }

        /// <summary>
        /// Exibir a tela de configuração do UniDANFe 
        /// </summary>
        /// <param name="pastaConfiguracao">Pasta onde está os arquivos de configuração : unidanfe.ini, .cfg, .xml</param>
        public static void ShowConfigurationScreen(string pastaConfiguracao)
        {
            var configuration = new UnidanfeConfiguration();
            if (!string.IsNullOrWhiteSpace(pastaConfiguracao))
            {
                configuration.PastaConfiguracao = pastaConfiguracao;
            }

            Evvinor.Unidanfe.UnidanfeServices.Execute(configuration, Enumerations.AcoesDLL.Configurar);
        }

        /// <summary>
        /// Exibir a tela de manutenção de e-mail
        /// </summary>
        /// <param name="pastaConfiguracao">Pasta onde está os arquivos de configuração : unidanfe.ini, .cfg, .xml</param>
        public static void ShowEmailScreen(string pastaConfiguracao = "")
        {
            var configuration = new UnidanfeConfiguration();
            if (!string.IsNullOrWhiteSpace(pastaConfiguracao))
            {
                configuration.PastaConfiguracao = pastaConfiguracao;
            }

            Evvinor.Unidanfe.UnidanfeServices.Execute(configuration, Enumerations.AcoesDLL.Emails);
        }

        /// <summary>
        /// Exibir a tela de informações de licença
        /// </summary>
        /// <param name="pastaConfiguracao">Pasta onde está os arquivos de configuração : unidanfe.ini, .cfg, .xml</param>
        public static void ShowLicencaScreen(string pastaConfiguracao = "")
        {
            var configuration = new UnidanfeConfiguration();
            if (!string.IsNullOrWhiteSpace(pastaConfiguracao))
            {
                configuration.PastaConfiguracao = pastaConfiguracao;
            }

            Evvinor.Unidanfe.UnidanfeServices.Execute(configuration, Enumerations.AcoesDLL.Licencas);
        }

        /// <summary>
        /// Obter a informação das contas de e-mail do UNiDANFe
        /// </summary>
        public static List<ContaEmail> GetEmailAccounts()
        {
            Evvinor.Unidanfe.UnidanfeServices.Execute(new UnidanfeConfiguration() { AcaoDLL = Enumerations.AcoesDLL.InfoContasEmail }, Enumerations.AcoesDLL.InfoContasEmail, out var xmlInfo);

            // A missing result becomes an empty string, which Info converts into an empty
            // serialized Info instead of failing.
            Info info = xmlInfo?.ToString() ?? "";

            return info?.ContasEmail;
        }

        /// <summary>
        /// Executar a manutenção de contas de e-mail do UNiDANFe
        /// </summary>
        public static void ManutencaoContaEmail(UnidanfeConfiguration configuration)
        {
            configuration.AcaoDLL = Enumerations.AcoesDLL.ContaEmail;
            Evvinor.Unidanfe.UnidanfeServices.Execute(configuration, Enumerations.AcoesDLL.ContaEmail);
        }
        #endregion

        /// <summary>
        /// Pegar a mensagem de retorno do WebService que está embutida no Output
        /// retornado pelo EXE do Unidanfe.
        /// </summary>
        /// <param name="output">Mensagem de Output enviada pelo EXE do Unidanfe</param>
        /// <returns>XML do retorno da consulta feita pelo Unidanfe.</returns>
        private static object ExtractUnidanfeResult(string output)
        {
            // Returns the text between the first <UnidanfeResult> and the next </UnidanfeResult>,
            // trimmed of CR and LF only. Without a closing tag it returns everything after the
            // opening tag, and it returns null when the tag is absent. Example: "OUTPUT:
            // <UnidanfeResult>\r\n<info/>\r\n</UnidanfeResult>" gives "<info/>".
            if (string.IsNullOrWhiteSpace(output))
            {
                return null;
            }

            if (output.Contains("<UnidanfeResult>"))
            {
                return output.Split(new[] { "<UnidanfeResult>", "</UnidanfeResult>" }, StringSplitOptions.None).Skip(1).FirstOrDefault()?.Trim('\r', '\n') ?? "";
            }

            return null;
        }

        #region Métodos privados

        /// <summary>
        /// Garantir que foi gerado um arquivo para ser lido pelo executavel, nos casos que o conteúdo
        /// do arquivo é informado via TAG do XML
        /// </summary>
        /// <param name="configuration">Objeto de configuração</param>
        private static void EnsureArquivoDFe(UnidanfeConfiguration configuration)
        {
            if (!string.IsNullOrEmpty(configuration.Arquivo)) //Verificar se foi preenchido o nome do arquivo
            {
                // Arquivo holds either a path or the document itself. Text that contains a '<' and
                // a '>' that is not its first character is treated as content.
                if (configuration.Arquivo.IndexOf("<") >= 0 && configuration.Arquivo.IndexOf(">") > 0) //Verificar se o conteúdo do arquivo está preenchido
                {
                    StreamWriter sw = null;
                    try
                    {
                        #region Tenta gerar o arquivo de configuração a ser lido pelo executável
                        // The content goes to a uniquely named "-dfe.xml" file in the temp folder,
                        // which the hourly cleanup removes after 24 hours.
                        var tagFile = Path.Combine(
                            DefinirPastaTemp(configuration, Path.Combine(EmbeddedAssembly.CurrentDirectory, "Evvinor_EXE")),
                            Guid.NewGuid().ToString("N") + "-dfe.xml");

                        sw = File.CreateText(tagFile);
                        sw.Write(configuration.Arquivo);
                        // Arquivo is replaced only after the write, so on any failure it keeps the
                        // inline content.
                        configuration.Arquivo = tagFile;
                        #endregion
                    }
                    catch
                    {
                        // ignored
                    }
                    finally
                    {
                        sw?.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Definir a pasta temporária que será utilizado para gravar os arquivos temporários
        /// que serão lidos pelo Console do Evvinor.
        /// </summary>
        /// <param name="configuration">Objeto de configuração</param>
        /// <param name="pastaAtual">Pasta Atual do Call-Back</param>
        /// <returns>Nome da pasta temporária</returns>
        private static string DefinirPastaTemp(UnidanfeConfiguration configuration, string pastaAtual)
        {
            // Result: <PastaConfiguracao, or install directory\Evvinor_EXE>\tmp\evvinor.unidanfe.
            // Example: PastaConfiguracao "C:\cfg" gives "C:\cfg\tmp\evvinor.unidanfe". The Monitor
            // mutex name is derived from this folder.
            var pasta = Path.Combine(string.IsNullOrWhiteSpace(configuration.PastaConfiguracao)
                        ? Path.Combine(EmbeddedAssembly.CurrentDirectory, "Evvinor_EXE")
                        : configuration.PastaConfiguracao, "tmp", "evvinor.unidanfe");

            // Verificar se o diretório dos temporários do Evvinor existe, se não existir cria o mesmo
            if (!Directory.Exists(pasta))
            {
                Directory.CreateDirectory(pasta);
            }

            return pasta;
        }
        #endregion Métodos privados
    }
}
