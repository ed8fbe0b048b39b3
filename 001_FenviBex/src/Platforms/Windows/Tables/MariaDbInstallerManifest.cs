namespace FenviBex.Platforms.Windows.Tables;

/// <summary>Manifesto versionado do serviço embarcado de mesas.</summary>
public sealed record MariaDbInstallerManifest(string Version, string InstallerPath, string Sha256, Uri DownloadUri, string ServiceName = "PDVControlMesasMariaDB", string DataDirectory = "");
