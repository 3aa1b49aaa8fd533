/* Stand-in for Windows' wininet.dll under Mono on Linux: the system proxy lives in
   Mono's registry here, so the "settings changed" and "refresh" notices have nothing
   to reload and simply succeed. */
int InternetSetOption(void *internet, int option, void *buffer, int length)
{
    (void)internet; (void)option; (void)buffer; (void)length;
    return 1;
}
