/*
 * Holds one node's running upload and download chunk totals for the shared history, starting at
 * zero and moved up or down by chunk counts.
 */
namespace test_thread
{
    public class SharedHistoryNode
    {
        private int node_id;
        /// <summary>
        /// No lower bound is enforced, so a decrement can take either total below zero.
        /// </summary>
        private long upload;
        private long download;

        public SharedHistoryNode(int nodeId)
        {
            node_id = nodeId;
            upload = 0;
            download = 0;
        }

        public int returnNodeId()
        {
            return node_id;
        }

        public long returnUpload()
        {
            return upload;
        }

        public long returnDownload()
        {
            return download;
        }

        public void IncUpload(int numOfChunks)
        {
            upload += numOfChunks;
        }



        public void IncDownload(int numOfChunks)
        {
            download += numOfChunks;
        }

        public void DecUpload(int numOfChunks)
        {
            upload -= numOfChunks;
        }

        public void DecDownload(int numOfChunks)
        {
            download -= numOfChunks;
        }

    }
}
