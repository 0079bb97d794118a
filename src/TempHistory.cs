/*
 * Records one unpaired transfer report: the uploader, the downloader, the document id and the
 * chunk count it claimed.
 */
namespace test_thread
{
    public class TempHistory
    {
        private int upNode, downNode;
        private int docId;
        private int numofChunks;

        /// <summary>
        /// Parameter order is uploader, downloader, chunk count, document id, so the document id
        /// comes after the count here.
        /// </summary>
        public TempHistory(int up_node, int down_node, int noc, int doc_id)
        {
            upNode = up_node;
            downNode = down_node;
            docId = doc_id;
            numofChunks = noc;
        }

        public int returnUpNode()
        {
            return upNode;
        }

        public int returnDownNode()
        {
            return downNode;
        }

        public int returnNumChunks()
        {
            return numofChunks;
        }

        public int returnDocId()
        {
            return docId;
        }
    }
}
