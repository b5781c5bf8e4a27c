// Stand-in, not the product: the ObsaDex Updater's separate updater client (SOLVOFENUpdClt.exe) and
// restart utility (SOLVOFENUpdCltRU.exe) check a server, download and install, and are not rebuilt here.
// This one program serves under both names: it appends one line to updater-stub.log in its working
// folder, the name it was started under and then its arguments, separated by tabs, and exits.
using System;
using System.IO;

internal static class UpdaterClientStub
{
    private static void Main(string[] args)
    {
        string name = Environment.GetCommandLineArgs()[0];
        File.AppendAllText("updater-stub.log", name + "\t" + string.Join("\t", args) + Environment.NewLine);
    }
}
