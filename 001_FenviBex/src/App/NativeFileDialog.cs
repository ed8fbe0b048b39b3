/*
 * Shows the Windows open-file dialog through comdlg32 and returns the chosen full path, or null
 * when the user cancels. PickFile builds the filter list, derives a starting folder from
 * initialPath, hands the dialog an unmanaged result buffer, and frees that buffer on every path
 * out. A failure with a nonzero extended error becomes an exception.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace FenviBex;

/// <summary>Seletor de arquivos nativo do Windows.</summary>
internal static class NativeFileDialog {
    private const int OFN_HIDEREADONLY = 0x00000004;
    private const int OFN_NOCHANGEDIR = 0x00000008;
    private const int OFN_PATHMUSTEXIST = 0x00000800;
    private const int OFN_FILEMUSTEXIST = 0x00001000;
    private const int OFN_EXPLORER = 0x00080000;
    /// <summary>
    /// Buffer capacity in UTF-16 chars, so 8192 bytes are allocated.
    /// </summary>
    private const int MaxPath = 4096;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenFileName {
        public int lStructSize;
        public IntPtr hwndOwner;
        public IntPtr hInstance;
        public string lpstrFilter;
        public IntPtr lpstrCustomFilter;
        public int nMaxCustFilter;
        public int nFilterIndex;
        public IntPtr lpstrFile;
        public int nMaxFile;
        public IntPtr lpstrFileTitle;
        public int nMaxFileTitle;
        public string? lpstrInitialDir;
        public string lpstrTitle;
        public int Flags;
        public short nFileOffset;
        public short nFileExtension;
        public string lpstrDefExt;
        public IntPtr lCustData;
        public IntPtr lpfnHook;
        public string? lpTemplateName;
        public IntPtr pvReserved;
        public int dwReserved;
        public int FlagsEx;
    }

    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetOpenFileName(ref OpenFileName ofn);

    [DllImport("comdlg32.dll")]
    private static extern int CommDlgExtendedError();

    public static string? PickFile(
        IntPtr owner,
        string title,
        string? initialPath,
        params (string Description, string Pattern)[] filter) {
        // Each pair becomes "Description (Pattern)\0Pattern\0"; for example ("Texto", "*.txt")
        // gives "Texto (*.txt)\0*.txt\0". The all-files entry follows, and the final extra \0 ends
        // the list.
        string filterText = string.Concat(filter.Select(f => f.Description + " (" + f.Pattern + ")\0" + f.Pattern + "\0"))
            + "Todos os arquivos (*.*)\0*.*\0\0";

        string? initialDirectory = null;
        if (!string.IsNullOrWhiteSpace(initialPath)) {
            try {
                // A file path falls back to its parent folder, and a folder that does not exist
                // leaves initialDirectory null. Exceptions from malformed paths are swallowed so
                // the dialog still opens.
                string candidate = Directory.Exists(initialPath) ? initialPath : Path.GetDirectoryName(initialPath)!;
                if (!string.IsNullOrWhiteSpace(candidate) && Directory.Exists(candidate))
                    initialDirectory = candidate;
            } catch { initialDirectory = null; }
        }

        IntPtr buffer = Marshal.AllocCoTaskMem(MaxPath * sizeof(char));
        try {
            // An empty string in the buffer keeps the dialog from pre-filling a file name.
            Marshal.WriteInt16(buffer, 0, 0);
            var dialog = new OpenFileName {
                lStructSize = Marshal.SizeOf<OpenFileName>(),
                hwndOwner = owner,
                lpstrFilter = filterText,
                nFilterIndex = 1,
                lpstrFile = buffer,
                nMaxFile = MaxPath,
                lpstrInitialDir = initialDirectory,
                lpstrTitle = title,
                Flags = OFN_EXPLORER | OFN_PATHMUSTEXIST | OFN_FILEMUSTEXIST | OFN_NOCHANGEDIR | OFN_HIDEREADONLY
            };
            if (GetOpenFileName(ref dialog)) return Marshal.PtrToStringUni(buffer);
            // A false result with error 0 means the user cancelled.
            int error = CommDlgExtendedError();
            if (error != 0)
                throw new InvalidOperationException("Diálogo de arquivos do Windows falhou (código " + error + ").");
            return null;
        } finally {
            Marshal.FreeCoTaskMem(buffer);
        }
    }
}
