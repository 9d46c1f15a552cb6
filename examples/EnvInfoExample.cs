using System;
using System.IO;
using EnvInfo;

namespace Examples
{
    /// <summary>envinfo OUTDIR [CONFIG]: collects into OUTDIR, then lists the files written with their line counts.</summary>
    public static class EnvInfoExample
    {
        public static int Run(string[] args)
        {
            var info = new GalretiaEnvInfo(args[0], args.Length > 1 ? args[1] : "");
            info.Collect();
            foreach (string file in Directory.GetFiles(args[0], "*", SearchOption.AllDirectories))
            {
                Console.WriteLine("{0}: {1} lines", file, File.ReadAllLines(file).Length);
            }
            return 0;
        }
    }
}
