/*
 * Keeps counts of chunks uploaded to and downloaded from one other node, both starting at zero.
 */
namespace test_thread
{
	public class PrHistoryNode
	{
		private int node_id;
		private long download;
		private long upload;

		public PrHistoryNode(int nodeId)
		{
			node_id = nodeId;
			download = 0;
			upload = 0;
		}
		/// <summary>
		/// A negative count lowers the total.
		/// </summary>
		public void IncDownload(int chunks) { download += chunks; }
		public void IncUpload(int chunks) { upload += chunks; }
		public int returnNodeId() { return node_id; }
		public long returnUpload() { return upload; }
		public long returnDownload() { return download; }
	}
}
