/* Stand-in for the Windows file dialog (comdlg32.dll), loaded by the app's own DllImports. No one
   sits at this machine's screen: the dialog answers with the file named by PDV_FILE_DIALOG_ANSWER,
   else (or when the flags ask for an existing file and it is not there) it is cancelled, as a user
   would. */
#include "wide.h"
#include <stdlib.h>
#include <unistd.h>

#define OFN_FILEMUSTEXIST 0x00001000

typedef struct {
    int lStructSize;
    void *hwndOwner, *hInstance;
    const char16_t *lpstrFilter;
    char16_t *lpstrCustomFilter;
    int nMaxCustFilter, nFilterIndex;
    char16_t *lpstrFile;
    int nMaxFile;
    char16_t *lpstrFileTitle;
    int nMaxFileTitle;
    const char16_t *lpstrInitialDir, *lpstrTitle;
    int Flags;
    short nFileOffset, nFileExtension;
    const char16_t *lpstrDefExt;
    void *lCustData, *lpfnHook;
    const char16_t *lpTemplateName;
    void *pvReserved;
    int dwReserved, FlagsEx;
} OpenFileName;

static int last_error;

EXPORT int GetOpenFileName(OpenFileName *dialog) {
    const char *answer = getenv("PDV_FILE_DIALOG_ANSWER");
    last_error = 0;
    if (!answer || !*answer || ((dialog->Flags & OFN_FILEMUSTEXIST) && access(answer, F_OK) != 0)) return 0;
    if ((int)utf16_length(answer) + 1 > dialog->nMaxFile) { last_error = 0x3003; return 0; } /* FNERR_BUFFERTOOSMALL */
    to_utf16(answer, dialog->lpstrFile, dialog->nMaxFile);
    const char *name = strrchr(answer, '/');
    dialog->nFileOffset = (short)(name ? utf16_length(answer) - utf16_length(name + 1) : 0);
    return 1;
}

EXPORT int CommDlgExtendedError(void) { return last_error; }
