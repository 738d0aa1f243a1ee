/* Stand-in for Windows' AllocConsole (kernel32): the console is the standard output that is already there. */
int AllocConsole(void)
{
    return 1;
}
