/*
 * Records a document id and the count of its chunks held locally.
 */
namespace test_thread
{
	public class DocEntry
	{
		private int doc_id;
		/// <summary>
		/// Zero until setDownChunks or incDownChunks changes it.
		/// </summary>
		private int downloaded_chunks;

		public DocEntry(int id)
		{
			doc_id = id;
		}
		public int returnNumChunks() { return downloaded_chunks; }
		public void setDownChunks(int num) { downloaded_chunks = num; }
		public void incDownChunks() { downloaded_chunks++; }
		public int returnDocId() { return doc_id; }
	}
}
