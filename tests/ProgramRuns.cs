using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using test_thread;
using Xunit;

// The tests share Program's static fields (the writer, the timings, the incentive switch).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace test_thread.Tests
{
    /// <summary>
    /// Runs Program the way the program itself does, and builds idle ones for the tests of its parts.
    /// </summary>
    static class ProgramRuns
    {
        /// <summary>
        /// Runs Main for a few seconds in a new folder whose results file holds an older, longer
        /// run, with an empty standard input, and returns the results file that it leaves.
        /// </summary>
        public static string RunMain(int incentives, string resultsFolder)
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string results = Path.Combine(dir, "peiramata", resultsFolder, "7.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(results));
            File.WriteAllText(results, new string('x', 100000) + "OLDER RUN");
            string cwd = Directory.GetCurrentDirectory();
            TextReader stdin = Console.In;
            TextWriter stdout = Console.Out;
            try
            {
                Directory.SetCurrentDirectory(dir);
                Console.SetIn(new StringReader(""));
                Console.SetOut(TextWriter.Null);
                Program.TEST_WITH_INCENTIVES = incentives;
                Program.SIMULATION_TIME = 4000;
                Program.start_time = Environment.TickCount;
                typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { new string[0] });
                return File.ReadAllText(results);
            }
            finally
            {
                Program.TEST_WITH_INCENTIVES = 0;
                Directory.SetCurrentDirectory(cwd);
                Console.SetIn(stdin);
                Console.SetOut(stdout);
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// A Program whose node threads are already past their run, so that they only sleep;
        /// Stop ends them and its server.
        /// </summary>
        public static Program NewIdleProgram()
        {
            Program.SIMULATION_TIME = 0;
            return new Program();
        }

        public static void Stop(Program prog)
        {
            var threads = (List<Thread>)typeof(Program)
                .GetField("AllThreads", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(prog);
            foreach (Thread t in threads)
                t.Abort();
            prog.theServer.stopServer();
            prog.sHistory.stopSharedHistory();
        }

        /// <summary>Points Program's statistics writer at memory.</summary>
        public static MemoryStream CaptureStatistics()
        {
            var output = new MemoryStream();
            Program.sw = new StreamWriter(output);
            return output;
        }

        public static string Written(MemoryStream output)
        {
            Program.sw.Flush();
            return Encoding.UTF8.GetString(output.ToArray());
        }
    }
}
