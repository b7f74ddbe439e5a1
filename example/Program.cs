/*
 * Lists the files that a VirtualFileSystem merges from the folder given first, one line each with
 * path, layer type and size. When a second argument names a console log, it then follows that log
 * and prints each parsed item until Enter is pressed. The file system is disposed before following
 * starts.
 */
namespace Ixsarix.Pegasus.IO.Example
{
    using System;

    using Ixsarix.Pegasus.IO.Parser;
    using Ixsarix.Pegasus.IO.VirtualFileSystem;

    /// <summary>
    /// Example.exe FOLDER [CONSOLELOG]: lists the merged files of FOLDER, then follows the console
    /// log, when one is given, until Enter is pressed.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Example.exe FOLDER [CONSOLELOG]");
                return 1;
            }

            using (var fileSystem = new VirtualFileSystem(args[0]))
            {
                foreach (var file in fileSystem.GetFileList())
                {
                    Console.WriteLine($"{file.FilePath}\t{file.Type}\t{file.Size}");
                }
            }

            if (args.Length > 1)
            {
                var parser = new ConsoleLogParser(args[1]);
                // Items arrive while the main thread waits at ReadLine below, so this handler runs
                // on another thread.
                parser.OnChange += item => Console.WriteLine($"{item.TimeStamp:s} {item.Channel} {item.Writer}: {item.Text}");
                ((IConsoleLogParser)parser).IsEnabled = true;
                Console.WriteLine("Following the console log; press Enter to stop.");
                // Following goes on only until Enter; setting IsEnabled back to false then stops
                // it.
                Console.ReadLine();
                ((IConsoleLogParser)parser).IsEnabled = false;
            }
            return 0;
        }
    }
}
