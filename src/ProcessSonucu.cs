/*
 * Pairs an ExitCode with a Cikti string for a process run.
 */
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace ElnoNia
{
    internal class ProcessSonucu
    {
        public int ExitCode;
        public string Cikti;
    }
}
