/*
 * Tests Server on an idle Program whose statistics go to memory. The first test follows one node
 * through JoinServer, SearchNodes, PrintConnectedNodes and LeaveServer. The second holds the lock
 * on Program.sw so that PrintConnectedNodes is blocked while a second node joins. It then checks
 * that the print ran without error, that it began with the first node and that the late node can
 * be found afterwards.
 */
using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace test_thread.Tests
{
    public class ServerTests
    {
        [Fact]
        public void AJoinedNodeIsFoundForItsCompletedDocumentsUntilItLeaves()
        {
            var output = ProgramRuns.CaptureStatistics();
            Program prog = ProgramRuns.NewIdleProgram();
            try
            {
                Server server = prog.theServer;
                var node = new Node(server, 7, prog, prog.sHistory);
                // Every node is given one completed document when it is made.
                int[] docs = node.RefreshDocList().Select(d => d.returnDocId()).ToArray();

                Assert.DoesNotContain(7, server.SearchNodes(docs[0]));
                server.JoinServer(node);
                Assert.Contains(7, server.SearchNodes(docs[0]));
                server.PrintConnectedNodes();
                // With docs 4 and 9, for example, the expected text is "Node: 7", a newline, a
                // tab, "Docs: 4 ,9" and a newline.
                Assert.Equal("Node: 7\n\tDocs: " + string.Join(" ,", docs) + "\n", ProgramRuns.Written(output));

                server.LeaveServer(node);
                Assert.DoesNotContain(7, server.SearchNodes(docs[0]));
            }
            finally
            {
                ProgramRuns.Stop(prog);
            }
        }

        [Fact]
        public void ANodeThatJoinsWhileTheConnectedNodesArePrintedWaitsForThePrint()
        {
            var output = ProgramRuns.CaptureStatistics();
            Program prog = ProgramRuns.NewIdleProgram();
            Server server = prog.theServer;
            var first = new Node(server, 7, prog, prog.sHistory);
            var late = new Node(server, 8, prog, prog.sHistory);
            // Carries any exception from the printer thread to the test thread, which checks it
            // only after both threads are joined.
            Exception error = null;
            var printer = new Thread(() => { try { server.PrintConnectedNodes(); } catch (Exception e) { error = e; } });
            var joiner = new Thread(() => server.JoinServer(late));
            try
            {
                server.JoinServer(first);
                // The printer stops at its first write, while the other node joins.
                lock (Program.sw)
                {
                    printer.Start();
                    while ((printer.ThreadState & ThreadState.WaitSleepJoin) == 0)
                        Thread.Sleep(10);
                    joiner.Start();
                    // Blocking or finishing both end the wait, so the test does not hang if
                    // joining never blocks.
                    while ((joiner.ThreadState & (ThreadState.WaitSleepJoin | ThreadState.Stopped)) == 0)
                        Thread.Sleep(10);
                }
                printer.Join();
                joiner.Join();

                Assert.Null(error);
                // Only the start is checked, so the print may or may not include node 8.
                Assert.StartsWith("Node: 7\n", ProgramRuns.Written(output));
                Assert.Contains(8, server.SearchNodes(late.RefreshDocList()[0].returnDocId()));
            }
            finally
            {
                ProgramRuns.Stop(prog);
            }
        }
    }
}
