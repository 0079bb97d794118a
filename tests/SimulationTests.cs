/*
 * Runs Main for 4000 ms with incentives off and then on, and checks the results file it leaves.
 * The older content is replaced, and the file holds the header, exactly 15 node blocks and a
 * shared-history block with at least one transaction, then the footer.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace test_thread.Tests
{
    public class SimulationTests
    {
        [Theory]
        [InlineData(0, "xwris_incentives")]
        [InlineData(1, "me_incentives")]
        public void MainWritesOnlyItsOwnStatisticsOfEveryNodeAndTheSharedHistory(int incentives, string resultsFolder)
        {
            string stats = ProgramRuns.RunMain(incentives, resultsFolder);

            Assert.DoesNotContain("OLDER RUN", stats);
            Assert.StartsWith("Server aborted\n\n\n---------------STATISTICS---------------\n", stats);
            // Each counted block starts a line, carries "(1)" after the node id and has a
            // non-empty Completed Docs line.
            Assert.Equal(15, Regex.Matches(stats,
                @"^Node \d+ \(1\):\n\tCompleted Docs: .+\n\tIncomplete Docs: .*\n\tDownload List: .*\n\tUpload List: .*\n\tPrivate History of node \d+:\n",
                RegexOptions.Multiline).Count);
            Assert.Matches(@"\t\tSHARED HISTORY\n(\tNode: \d+ Upload: -?\d+, Download: -?\d+, Ratio: \S+\n)+\n\tDisagreements = \d+\n\tTransactions = [1-9]\d*\n",
                stats);
            Assert.EndsWith("-------------END STATISTICS-------------\n\n", stats);
        }
    }
}
