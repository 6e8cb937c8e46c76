/* Stand-in for shell32: the one call that Velopack makes when an installed app starts. */
int SetCurrentProcessExplicitAppUserModelID(const void *appId)
{
    (void)appId;
    return 0;
}
