namespace test_thread
{
    public class Document
    {
        public const int SYSTEM_CAPACITY = 30;
        public const int CHUNK_SIZE = 10;
        public const int MAX_NUM_OF_CHUNKS =10;     //Max number of chunks that each document can consist of

        private int doc_id;
        private int total_num_of_chunks;
        
        public Document(int id)
        {
            doc_id = id;
            // Random.Next excludes its upper bound, so a document gets 1 to MAX_NUM_OF_CHUNKS chunks.
            total_num_of_chunks = Program.r.Next(1,MAX_NUM_OF_CHUNKS + 1);
        }

        public int returnDocId()
        {
            return doc_id;
        }

        public int returnTotalChunks()
        {
            return total_num_of_chunks;
        }

        public void setTotalChunks(int num)
        {
            total_num_of_chunks = num;
        }

    }
}
