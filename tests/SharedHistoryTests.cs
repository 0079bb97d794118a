/*
 * Sends two reports of one transfer of document 5 from node 1 to node 2: the first reports 3
 * chunks, and the second comes from the other side with secondChunks. It checks that node 1's
 * upload and node 2's download both equal the credit, that node 1's download stays 0, and the
 * printed counts.
 */
using Xunit;

namespace test_thread.Tests
{
    public class SharedHistoryTests
    {
        [Theory]
        [InlineData(true, 3, 3, 0)]     // the two reports agree: the transfer is credited once
        [InlineData(false, 2, 0, 1)]    // they disagree on the chunks: the credit is taken back
        public void TheSecondReportOfATransferConfirmsItOrTakesTheCreditBack(bool firstFromUploader, int secondChunks,
            long credited, int disagreements)
        {
            var output = ProgramRuns.CaptureStatistics();
            var history = new SharedHistory();
            try
            {
                history.UpdateSharedHistory(1, 2, 5, firstFromUploader, 3);
                history.UpdateSharedHistory(1, 2, 5, !firstFromUploader, secondChunks);

                Assert.Equal(credited, history.getSharedUpload(1));
                Assert.Equal(0, history.getSharedDownload(1));
                Assert.Equal(credited, history.getSharedDownload(2));
                history.PrintSharedHistory();
                // In both cases Transactions is 1, so the pair of reports counts as one
                // transaction.
                Assert.EndsWith("\n\tDisagreements = " + disagreements + "\n\tTransactions = 1", ProgramRuns.Written(output));
            }
            finally
            {
                history.stopSharedHistory();
            }
        }
    }
}
