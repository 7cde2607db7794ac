using System;
using System.Diagnostics;
using System.IO;

namespace SampleApp
{
    // The app that Updater keeps current: reports which copy was started, and where.
    internal class Program
    {
        private static void Main()
        {
            string self = typeof(Program).Assembly.Location;
            string version = FileVersionInfo.GetVersionInfo(self).FileVersion;
            // Written beside the started copy rather than the working directory, so each copy
            // records its own start.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(self), "started.txt"),
                version + Environment.NewLine + Environment.CurrentDirectory + Environment.NewLine);
        }
    }
}
