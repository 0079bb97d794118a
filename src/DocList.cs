/*
 * Records one transfer pairing a document with a partner node and its start time, counting the
 * chunks moved so far.
 */
namespace test_thread
{
	public class DocList
	{
		private int doc_id;
		private int node_id;
		private int time_start;
		private int transfered_chunks;
		public DocList(int doc,int node,int ts)
		{
			doc_id = doc;
			node_id = node;
			time_start = ts;
			transfered_chunks = 0;
		}
		public int returnChunks()
		{
			return transfered_chunks;
		}
		/// <summary>
		/// Adds the given count to the running total.
		/// </summary>
		public void IncChunks(int num_chunks)
		{
			transfered_chunks += num_chunks;
		}

		public int getTime() { return time_start; }
		public int getDocId() { return doc_id; }
		public int getNodeId() { return node_id; }
	}
}
