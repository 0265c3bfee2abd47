// Stand-in for the agent's installer (not the real one): it installs nothing and records that it
// ran, with its arguments, as a line of RENBEVIA_Installer.log in the temp folder.
using System;
using System.IO;

class Installer
{
    static void Main(string[] args)
    {
        File.AppendAllText(Path.Combine(Path.GetTempPath(), "RENBEVIA_Installer.log"), string.Format("{0}\t{1}\n", DateTime.Now, string.Join(" ", args)));
    }
}
