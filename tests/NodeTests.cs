using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Xunit;

namespace test_thread.Tests
{
    public class NodeTests
    {
        [Theory]
        [InlineData(1, 2, true)]     // shared ratio 2/3
        [InlineData(0, 4, false)]    // shared ratio 1/5
        public void PastTheStarterWindowAnUploaderServesOnlyRequestersWhoseSharedRatioIsAbove04(int up, int down, bool served)
        {
            ProgramRuns.CaptureStatistics();
            Program prog = ProgramRuns.NewIdleProgram();
            try
            {
                Program.TEST_WITH_INCENTIVES = 1;
                var nodes = (List<Node>)typeof(Program)
                    .GetField("AllNodesList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(prog);
                while (nodes.Count == 0)
                    Thread.Sleep(10);
                int requester = nodes[0].returnNodeId();    // never connected: its timer is 0
                for (int i = 0; i < Server.STARTER_TIME; i++)
                    prog.theServer.setTimestamp();
                prog.sHistory.UpdateSharedHistory(requester, 1, 0, true, up);
                prog.sHistory.UpdateSharedHistory(1, requester, 0, true, down);
                var uploader = new Node(prog.theServer, 7, prog, prog.sHistory);
                typeof(Node).GetField("connected", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(uploader, true);

                Assert.Equal(served, typeof(Node).GetMethod("requestDocForDownload", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(uploader, new object[] { requester, 3 }));
            }
            finally
            {
                Program.TEST_WITH_INCENTIVES = 0;
                ProgramRuns.Stop(prog);
            }
        }
    }
}
