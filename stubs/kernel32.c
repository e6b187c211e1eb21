/* Stand-in for kernel32.dll, the Windows API, which can't be had here (see shared/STANDINS.md).
   Only SetDllDirectory is called, to set the DLL search path; it answers true. */
int SetDllDirectory(const char *path)
{
    (void)path;
    return 1;
}
