using System.Linq;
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
                Assert.Equal("Node: 7\n\tDocs: " + string.Join(" ,", docs) + "\n", ProgramRuns.Written(output));

                server.LeaveServer(node);
                Assert.DoesNotContain(7, server.SearchNodes(docs[0]));
            }
            finally
            {
                ProgramRuns.Stop(prog);
            }
        }
    }
}
