/*
 * Pairs an ExitCode with a Cikti string for a process run.
 */
namespace ElnoNia
{
    internal class ProcessSonucu
    {
        public int ExitCode;
        public string Cikti;
    }
}
