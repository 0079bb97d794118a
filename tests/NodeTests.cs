/*
 * Tests two parts of Node through reflection on an idle Program. The first advances the server's
 * timestamp STARTER_TIME times, seeds the shared history and asks a connected node whether it
 * serves a request. The second has two nodes leave at once: a Random that always returns 0.99
 * drives each node's PeriodicConnection while the test holds the node list's lock. Each test
 * captures statistics first, and its finally restores the static fields it changed and stops the
 * program.
 */
using System;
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
            // Sends Program's statistics writer to memory, so nothing the test triggers is written
            // to disk.
            ProgramRuns.CaptureStatistics();
            Program prog = ProgramRuns.NewIdleProgram();
            try
            {
                // The finally puts this back to 0, since every test shares Program's static
                // fields.
                Program.TEST_WITH_INCENTIVES = 1;
                var nodes = (List<Node>)typeof(Program)
                    .GetField("AllNodesList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(prog);
                // Polls every 10 ms, because the list may still be empty when the constructor
                // returns.
                while (nodes.Count == 0)
                    Thread.Sleep(10);
                int requester = nodes[0].returnNodeId();    // never connected: its timer is 0
                // Moves the server's clock past the starter window, one tick per call.
                for (int i = 0; i < Server.STARTER_TIME; i++)
                    prog.theServer.setTimestamp();
                // Credits the requester with up chunks uploaded to node 1, and the next line
                // credits node 1 with down chunks uploaded to the requester, each as a single
                // report.
                prog.sHistory.UpdateSharedHistory(requester, 1, 0, true, up);
                prog.sHistory.UpdateSharedHistory(1, requester, 0, true, down);
                // A new node 7, forced connected through its private field, is the uploader asked
                // to serve document 3.
                var uploader = new Node(prog.theServer, 7, prog, prog.sHistory);
                typeof(Node).GetField("connected", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(uploader, true);

                // The private method returns a boxed bool, which is compared with the expected
                // answer.
                Assert.Equal(served, typeof(Node).GetMethod("requestDocForDownload", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(uploader, new object[] { requester, 3 }));
            }
            finally
            {
                Program.TEST_WITH_INCENTIVES = 0;
                ProgramRuns.Stop(prog);
            }
        }

        [Fact]
        public void ADownloaderAndItsSellerThatLeaveAtOnceBothGetThrough()
        {
            ProgramRuns.CaptureStatistics();
            Program prog = ProgramRuns.NewIdleProgram();
            // Saved so the finally can put back the generator that AlwaysLeaves replaces.
            Random random = Program.r;
            var leaving = new List<Thread>();
            try
            {
                var nodes = (List<Node>)typeof(Program)
                    .GetField("AllNodesList", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(prog);
                // Waits for SERVER_CAPACITY nodes, so that indexes 0 and 1 exist.
                while (nodes.Count < Server.SERVER_CAPACITY)
                    Thread.Sleep(10);
                // Pairs the two nodes on document 3: the downloader's list names the seller, and
                // the seller's list names the downloader.
                Node downloader = nodes[0], seller = nodes[1];
                ((List<DocList>)Field(downloader, "downloadList")).Add(new DocList(3, seller.returnNodeId(), 0));
                ((List<DocList>)Field(seller, "uploadList")).Add(new DocList(3, downloader.returnNodeId(), 0));
                Program.r = new AlwaysLeaves();
                foreach (Node n in new[] { downloader, seller })
                {
                    typeof(Node).GetField("connected", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(n, true);
                    // Each lambda runs one node's PeriodicConnection, and n is a fresh variable on
                    // each foreach pass, so the two threads get different nodes.
                    leaving.Add(new Thread(() => typeof(Node)
                        .GetMethod("PeriodicConnection", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(n, null)));
                }
                // Both stop where they look their partner up, then go on together.
                lock (nodes)
                {
                    // The lock is released only after both threads have been seen blocked.
                    foreach (Thread t in leaving)
                    {
                        t.Start();
                        while ((t.ThreadState & ThreadState.WaitSleepJoin) == 0)
                            Thread.Sleep(10);
                    }
                }
                // A 60-second limit turns a deadlock into a failed assertion instead of a hung
                // test run.
                foreach (Thread t in leaving)
                    Assert.True(t.Join(60000), "a leaving node waits forever for its partner's lock");
            }
            finally
            {
                foreach (Thread t in leaving)
                    t.Abort();
                Program.r = random;
                ProgramRuns.Stop(prog);
            }
        }

        /// <summary>
        /// GetField returns null for an unknown name, so a wrong name ends in a
        /// NullReferenceException.
        /// </summary>
        static object Field(Node node, string name)
        {
            return typeof(Node).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(node);
        }

        /// <summary>Every draw is above 0.95, so a connected node leaves.</summary>
        class AlwaysLeaves : Random
        {
            public override double NextDouble() { return 0.99; }
        }
    }
}
