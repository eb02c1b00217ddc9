/*
 * Starts a program or document through the Windows shell in a normal window, with the given
 * arguments and working directory.
 */
using System;
using System.Diagnostics;

namespace PhotoLib
{
    public static class ProcessUtil
    {
        public static void LaunchUserShell(string cmd, string args, string dir)
        {
            try
            {
                Process p = new Process();
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.WindowStyle = ProcessWindowStyle.Normal;
                // Shell execution lets cmd name a document or other file that opens in its
                // associated program, not only an executable.
                psi.UseShellExecute = true;
                psi.FileName = cmd;
                psi.Arguments = args;
                psi.WorkingDirectory = dir;
                p.StartInfo = psi;
                p.Start();
            }
            catch (Exception ex)
            {
                // Failures are only written through ClassIO.Write, so the caller gets neither an
                // exception nor a result.
                ClassIO.Write(null, ex.Message);
            }
        }
    }
}
