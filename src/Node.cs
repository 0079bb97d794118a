using System;
using System.Threading;
using System.Collections.Generic;

namespace test_thread
{
	/// <summary>
	/// Argument order is uploader, downloader, document, direction (true when the uploader reports,
	/// false when the downloader reports), then the chunk count for that transfer.
	/// </summary>
	public delegate void UpdateSharedHistoryCaller(int upNode,int downNode,int docId, bool UpOrDown, int numOfChunks);

	/************************************************************************************/
	public class Node
	{
		private Thread nThread;
		private bool ThreadStop;

		private int state;// 0 = seeder; 1 = leecher
		private List<PrHistoryNode> privateHistory = new List<PrHistoryNode>();
		private Server theServer;
		private SharedHistory sHistory;
		private bool connected;
		private Program theProgram;

		private int node_id;//for debuging
		private int timer;

		//Doc lists
		private List<DocEntry> completedDocs = new List<DocEntry>();
		private List<DocEntry> incompleteDocs = new List<DocEntry>();
		private List<DocList> downloadList = new List<DocList>();
		private List<DocList> uploadList = new List<DocList>();// this nodes was chosen by other nodes to upload to

		/// <summary>
		/// c'tor
		/// </summary>
		/// <param name="s">placeholder for clients to contact</param>
		/// <param name="id">node id for debugging</param>
		public Node(Server s,int id,Program pr,SharedHistory sh)
		{
			theServer = s;
			theProgram = pr;
			sHistory = sh;
			node_id = id;
			timer = 0;
			ThreadStop = false;
			connected = false;
			state = 1;
			InitDocList();
		}
		public void printCompletedDocs()
		{
			int i = 1;
			Program.WriteToStream("\tCompleted Docs: ");
			foreach (DocEntry doc in completedDocs)
			{
				Program.WriteToStream(doc.returnDocId() + "(" + doc.returnNumChunks() + ")");
				if (i < completedDocs.Count) Program.WriteToStream(" ,");
				i++;
			}
			Program.WriteToStream("\n");
		}
		public void printIncompleteDocs()
		{
			int i = 1;
			
			Program.WriteToStream("\tIncomplete Docs: ");
			foreach (DocEntry doc in incompleteDocs)
			{
				Program.WriteToStream(doc.returnDocId() + "(" + doc.returnNumChunks() + ")");
				if (i < incompleteDocs.Count) Program.WriteToStream(" ,");
				i++;
			}
			Program.WriteToStream("\n");
		}
		public void printUploadList()
		{
			int i = 1;
			Program.WriteToStream("\tUpload List: ");
			foreach (DocList doc in uploadList)
			{
				Program.WriteToStream("Node: " + doc.getNodeId() + ", Doc: " + doc.getDocId());
				if (i < uploadList.Count) Program.WriteToStream(" ,");
				i++;
			}
			Program.WriteToStream("\n");
		}
		public void printDownloadList()
		{
			int i = 1;
			Program.WriteToStream("\tDownload List: ");
			foreach (DocList doc in downloadList)
			{
				Program.WriteToStream("Node: " + doc.getNodeId() + ", Doc: " + doc.getDocId());
				if (i < downloadList.Count) Program.WriteToStream(" ,");
				i++;
			}
			Program.WriteToStream("\n");
		}
		public void printPrivateHistory()
		{
			int i = 1;
			Program.WriteToStream("\tPrivate History of node " + node_id + ":\n");
			foreach (PrHistoryNode prh in privateHistory)
			{
				Program.WriteToStream("\t\tNode: " + prh.returnNodeId() + ", Upload: " + prh.returnUpload() + ", Download: " + prh.returnDownload());
				if (i < privateHistory.Count) Program.WriteToStream("\n");
				i++;
			}
			Program.WriteToStream("\n");
		}
		public void stopNode()
		{
			System.Console.Write("Node " + node_id + " Aborting...\n");
			ThreadStop = true;
			//send signal to other client that this node is not longer present in the system
			lock (this)
			{
				foreach (DocList di in downloadList)
				{
					UpdateSharedHistoryCaller d = new UpdateSharedHistoryCaller(sHistory.UpdateSharedHistory);
					IAsyncResult result = d.BeginInvoke(di.getNodeId(), node_id, di.getDocId(),false, di.returnChunks(), null, null);
					d.EndInvoke(result);
				}
				foreach (DocList di in uploadList)
				{
					UpdateSharedHistoryCaller d = new UpdateSharedHistoryCaller(sHistory.UpdateSharedHistory);
					IAsyncResult result = d.BeginInvoke(node_id, di.getNodeId(), di.getDocId(),true, di.returnChunks(), null, null);
					d.EndInvoke(result);
				}
			}
			System.Console.Write("Node " + node_id + " Aborted\n");
		}
		/// <summary>
		/// this function is for displaing the doc list ob this node, in its current manifast
		/// </summary>
		/// <returns>current manifast(doc list)</returns>
		public List<DocEntry> RefreshDocList()
		{
			List<DocEntry> tmpList = new List<DocEntry>();
			//check all current stored docs
			foreach (DocEntry de in completedDocs)
				tmpList.Add(de);
			return tmpList;
		}

		//function connects this to the server
		private void ConnectToServer()
		{
			theServer.JoinServer(this);
		}
		//function disconnects this from the server
		private void Disconnect()
		{
			theServer.LeaveServer(this);
		}
		//function creates thread and starts running this node
		private void StartThread()
		{
			ThreadStart nodeThreadStart = new ThreadStart(nodeFunc);
			nThread = new Thread(nodeThreadStart);
			nThread.Name = node_id.ToString();
			nThread.Start();
		}
		private void PeriodicConnection()
		{
			if (!connected)
			{
				// About 95% chance to connect on each pass while offline, and about 5% to leave
				// while online.
				if (Program.r.NextDouble() > 0.05)
				{
					ConnectToServer();
					connected = true;
					// The timer records when this node joined, which is used for the starter
					// window.
					timer = theServer.getTimestamp();
					System.Console.Write("Node " + node_id + " connected\n");
				}
			}
			else
			{
				if (Program.r.NextDouble() > 0.95)
				{
					Disconnect();
					// The lists are copied under this node's lock and the partners are told outside
					// it, since each partner removes its matching entry under its own lock: two
					// partners leaving at once would otherwise wait for each other's lock forever.
					DocList[] downloads, uploads;
					lock (this)
					{
						connected = false;
						timer = 0;
						downloads = downloadList.ToArray();
						uploads = uploadList.ToArray();
					}
					foreach(DocList dl in downloads)
					{
						// document stays in incompleted docs
						//tell seller that the dowanload node is not longer connected to the system
						UpdateSharedHistoryCaller d = new UpdateSharedHistoryCaller(sHistory.UpdateSharedHistory);
						IAsyncResult result = d.BeginInvoke(dl.getNodeId(), node_id,dl.getDocId(),false, dl.returnChunks(), null, null);
						d.EndInvoke(result);

						Node tmpNode = theProgram.getNode(dl.getNodeId());
						tmpNode.RefreshUploadList(dl.getDocId(), node_id);
					}
					foreach (DocList dl in uploads)
					{
						//send request to destination Node to delete this from download list
						UpdateSharedHistoryCaller d = new UpdateSharedHistoryCaller(sHistory.UpdateSharedHistory);
						IAsyncResult result = d.BeginInvoke(node_id, dl.getNodeId(), dl.getDocId(),true, dl.returnChunks(), null, null);
						d.EndInvoke(result);

						Node tmpNode = theProgram.getNode(dl.getNodeId());
						tmpNode.RefreshDownloadListItem(dl.getDocId(), node_id);
					}
					// Both lists and the private history are emptied after the partners were told,
					// so a reconnecting node starts with no history.
					lock (this)
					{
						uploadList.Clear();
						downloadList.Clear();
					}
					//delete PrivateHistory
					lock (privateHistory) privateHistory.Clear();
					System.Console.Write("Node " + node_id + " disconnected\n");
					// Pauses up to 500 ms after leaving before the node loop runs again.
					Thread.Sleep(Program.r.Next(500));
				}
			}

		}
		/// <summary>
		/// Returns 0 when there is no entry for nodeId, which the +1 ratios treat the same as no
		/// traffic.
		/// </summary>
		private long getPrivateUpload(int nodeId)
		{
			lock (privateHistory)
			{
				foreach (PrHistoryNode prhn in privateHistory)
				{
					if (prhn.returnNodeId() == nodeId) return prhn.returnUpload();
				}
				return 0;
			}
		}
		private long getPrivateDownload(int nodeId)
		{
			lock (privateHistory)
			{
				foreach (PrHistoryNode prhn in privateHistory)
				{
					if (prhn.returnNodeId() == nodeId) return prhn.returnDownload();
				}
				return 0;
			}
		}
		/// <summary>
		/// Adds exactly one chunk per call; true records an upload to nodeId, false a download from
		/// it.
		/// </summary>
		private void UpdatePrivateHistory(int nodeId, bool UpOrDown)
		{
			lock (privateHistory)
			{
				bool exists = false;
				foreach (PrHistoryNode prhn in privateHistory)
				{
					if (prhn.returnNodeId() == nodeId)
					{
						//entry exists increment
						if (UpOrDown==true)prhn.IncUpload(1);
						else prhn.IncDownload(1);
						exists = true;
					}
				}
				if (!exists)
				{
					//create entry
					PrHistoryNode n = new PrHistoryNode(nodeId);
					if (UpOrDown == true)n.IncUpload(1);
					else n.IncDownload(1);
					privateHistory.Add(n);
				}			
			}
		}
		/// <summary>
		/// this function is called by another node to inform this node
		/// that its done downloading the selected doc
		/// </summary>
		/// <param name="doc_id">document id to be removed from upload list</param>
		/// <param name="nodeId">node id which who was the downloader</param>
		private void RefreshUploadList(int doc_id, int nodeId)
		{
			// Stays 0 when no matching entry exists, and a zero-chunk update is still sent.
			int transferedChunks = 0;
			lock (this)
			{
				foreach (DocList dl in uploadList)
				{
					if (dl.getDocId() == doc_id && dl.getNodeId() == nodeId)// this is the entry needed
					{
						transferedChunks = dl.returnChunks();
						uploadList.Remove(dl);
						break;
					}
				}
			}

			//update shared history
			UpdateSharedHistoryCaller d = new UpdateSharedHistoryCaller(sHistory.UpdateSharedHistory);
			IAsyncResult result = d.BeginInvoke(node_id,nodeId ,doc_id,true, transferedChunks, null, null);
			d.EndInvoke(result);
		}
		private void RefreshDownloadListItem(int doc_id, int nodeId)
		{
			int transferedChunks = 0;
			lock (this)
			{
				foreach (DocList dl in downloadList)
				{
					if (dl.getDocId() == doc_id && dl.getNodeId() == nodeId)// this is the entry needed
					{
						transferedChunks = dl.returnChunks();
						downloadList.Remove(dl);
						break;
					}
				}
			}
			UpdateSharedHistoryCaller d = new UpdateSharedHistoryCaller(sHistory.UpdateSharedHistory);
			IAsyncResult result = d.BeginInvoke(nodeId, node_id, doc_id,false, transferedChunks, null, null);
			d.EndInvoke(result);
		}
		/// <summary>
		/// this function is called by another node to inform this node
		/// that one more chunk of the selected doc was uploaded
		/// </summary>
		/// <param name="doc_id">document mentioned in upload list</param>
		/// <param name="nodeId">node id which who is the downloader</param>
		private void IncUploadEntry(int doc_id, int nodeId)
		{
			lock (this)
			{
				foreach (DocList dl in uploadList)
				{
					if (dl.getDocId() == doc_id && dl.getNodeId() == nodeId)// this is the entry needed
					{
						dl.IncChunks(1);
						break;
					}
				}
			}
		}
		private bool getDownItem(DocList d)
		{
			//test for inexact selection
			if (downloadList.IndexOf(d) == Program.r.Next(0, downloadList.Count))
				return true;
			return false;
		}
		//in this function activities that involve the download are handled as follows
		//tell other node im doing dowanload from him
		//add shared history
		//add private history
		//check if doc is finished
		private void RefreshDownloadList()
		{
			DocList tmpDocList = null;
			// Partners remove their entries from this list under this node's lock, so this thread
			// reads and changes it under the same lock.
			lock (this) tmpDocList = downloadList.Find(getDownItem);//This will pick a semi random element from the list
			bool finished = false;
			if (tmpDocList != null)
			{
				// Only about 30% of selected entries move a chunk on a given pass.
				if (Program.r.NextDouble() < 0.3) //test for inexact timing
				{
					DocEntry tmpDocEntry = getIncompleteDoc(tmpDocList.getDocId());
					if (tmpDocEntry != null)
					{
						//make sure that the owner is still connected
						Node outSideNode = theProgram.getNode(tmpDocList.getNodeId());
						if (outSideNode.IsConnected()){
							//in here doc download is not finished
							#region download portion
							//increase the incomplete doc entry download chunks by 1
							tmpDocEntry.incDownChunks();
							//incriment the download list entry
							tmpDocList.IncChunks(1);
							// update a time stamp for succsesful download
							theServer.setTimestamp();
							//update  download private history
							UpdatePrivateHistory(tmpDocList.getNodeId(), false);

							// Taking the seller's lock inside IncUploadEntry while the buyer holds
							// no lock keeps these two nodes from locking each other.
							outSideNode.IncUploadEntry(tmpDocList.getDocId(), node_id);
							//update the sellers private history
							outSideNode.UpdatePrivateHistory(node_id, true);
							
							#endregion
							System.Console.Write("Download: Node = " + node_id + ", Doc = " + tmpDocList.getDocId() + " from node = " + tmpDocList.getNodeId() + "\n");
							Document thedoc = theProgram.getDoc(tmpDocList.getDocId());
							//check if the whole doc download complete
							if (tmpDocEntry.returnNumChunks() == thedoc.returnTotalChunks())
							{
								incompleteDocs.Remove(tmpDocEntry);
								completedDocs.Add(tmpDocEntry);
								finished = true;
								UpdateSharedHistoryCaller d = new UpdateSharedHistoryCaller(sHistory.UpdateSharedHistory);
								// The downloader's final report uses the chunk count from this
								// download entry, which counts only chunks taken from this seller,
								// not chunks already held.
								IAsyncResult result = d.BeginInvoke(tmpDocList.getNodeId(), node_id, tmpDocList.getDocId(),false, tmpDocList.returnChunks(), null, null);
								d.EndInvoke(result);
								outSideNode.RefreshUploadList(tmpDocList.getDocId(),node_id);
							}
						}
					}
				}
				if (finished)
				{
					
					// The entry is removed after the loop-free Find, so removing here does not
					// disturb an enumeration.
					lock (this) downloadList.Remove(tmpDocList);
				}
			}
			theServer.RefreshNode(this);
		}
		private void ChooseDocForDownload()
		{
			//pick one of nodes that has it and that has greater share ratio then mine
			//first pick one of the existing docs in the system that you need to download
			Document doc = theProgram.returnRandDoc(theProgram);
			int id = doc.returnDocId();

			//check if the doc is in any of my lists
			if (!DocComplete(id) && !DocInDownloadList(id))
			{
				//in here we know that we are dealing with a document that we dont have
				//send one document to dowanload
				List<int> nodes = theServer.SearchNodes(id);
				
				//send download request
				foreach (int currId in nodes)
				{
					if (currId != node_id)
					{
						//calculate my rich
						long upSh, downSh, upPr, downPr;
						double privRatio, otherRatio;
						upSh = sHistory.getSharedUpload(currId);
						downSh = sHistory.getSharedDownload(currId);
						upPr = getPrivateUpload(currId);
						downPr = getPrivateDownload(currId);
						// The +1 keeps an empty history at 1/1 = 1 and avoids dividing by zero.
						privRatio = Convert.ToDouble(upPr + 1) / Convert.ToDouble(downPr + 1);
						otherRatio = Convert.ToDouble(upSh + 1) / Convert.ToDouble(downSh + 1);
						// Private ratio weighs 0.4 and shared ratio 0.6, so both at 1 gives rich =
						// 1.0, which fails the strict rich > 1.0 test below; a peer with no
						// history is refused once the starter window has passed.
						double rich = privRatio * 0.4 + otherRatio * 0.6;

						Node tmpNode = theProgram.getNode(currId);
						bool test_incentives = false;
						//immidiate test incentive var
						if (Program.TEST_WITH_INCENTIVES == 0)
							test_incentives = true;
						else
							if (theServer.getTimestamp() - tmpNode.getTimer() < Server.STARTER_TIME)
								test_incentives = true;
							else
								if (rich > 1.0)
									test_incentives = true;

						if (test_incentives == true)
						{
							if (tmpNode.requestDocForDownload(node_id, id))
							{
								//add to the download list
								DocList newDocList = new DocList(id, currId,theServer.getTimestamp());
								lock (this) downloadList.Add(newDocList);
								//add to the incomplete doc list
								if (!DocIncomplete(id))//just in case used to find a bug
								{
									DocEntry newIncompleteDoc = new DocEntry(id);
									newIncompleteDoc.setDownChunks(0);
									incompleteDocs.Add(newIncompleteDoc);
								}
								// Only the first peer that accepts is used, so each document has
								// at most one download entry from this request.
								break;
							}
						}
					}
				}
			}
		}
		private bool requestDocForDownload(int nodeId, int docId)
		{
			lock (this)
			{
				Node tmpNode = theProgram.getNode(nodeId);

				//calculate the others rich
				long upSh, downSh, upPr, downPr;
				long myUpSh, myDownSh;
				double privRatio, otherRatio, myRatio;
				upPr = getPrivateUpload(nodeId);
				downPr = getPrivateDownload(nodeId);
				upSh = sHistory.getSharedUpload(nodeId);
				downSh = sHistory.getSharedDownload(nodeId);
				myUpSh = sHistory.getSharedUpload(node_id);
				myDownSh = sHistory.getSharedDownload(node_id);
				// The +1 keeps an empty history at 1/1 = 1 and avoids dividing by zero.
				privRatio = Convert.ToDouble(upPr + 1) / Convert.ToDouble(downPr + 1);
				otherRatio = Convert.ToDouble(upSh + 1) / Convert.ToDouble(downSh + 1);
				myRatio = Convert.ToDouble(myUpSh + 1) / Convert.ToDouble(myDownSh + 1);

				// With incentives on, an uploader whose own shared ratio is above 1.5 refuses
				// every request, even before the connection check.
				if ((Program.TEST_WITH_INCENTIVES == 1) && (myRatio > 1.5)) return false;
				if (connected)
				{
					if (Program.TEST_WITH_INCENTIVES == 0)
					{
						DocList newDocList = new DocList(docId, nodeId, theServer.getTimestamp());
						uploadList.Add(newDocList);
						return true;
					}
					else
					{
						// The starter window is tested against the requesting node's timer, not
						// this node's.
						if (theServer.getTimestamp() - tmpNode.getTimer() < Server.STARTER_TIME)
						{
							DocList newDocList = new DocList(docId, nodeId, theServer.getTimestamp());
							uploadList.Add(newDocList);
							return true;
						}
						else
						{
							if (otherRatio > 0.4)
							{
								if (myRatio < 1.1)
								{
									DocList newDocList = new DocList(docId, nodeId, theServer.getTimestamp());
									uploadList.Add(newDocList);
									return true;
								}
								else
								{
									if (privRatio > 0.8)
									{
										DocList newDocList = new DocList(docId, nodeId, theServer.getTimestamp());
										uploadList.Add(newDocList);
										return true;
									}
								}
							}
						}
					}
				}
			}
			return false;
		}

		//this func is operated for each new thread 
		// will quite on thread abort
		public void nodeFunc()
		{
			while (true)
			{
				// Runs until SIMULATION_TIME ticks have passed since Program.start_time;
				// afterwards stopNode runs once, guarded by ThreadStop, and the thread keeps
				// sleeping in 500 ms steps.
				while (System.Environment.TickCount - Program.start_time < Program.SIMULATION_TIME)
				{
					PeriodicConnection();
					if (connected == true)
					{
						// Both branches call ChooseDocForDownload, so the state test has no effect
						// on which one runs.
						if ((state == 0) && (Program.r.NextDouble() > 0.5))
							ChooseDocForDownload();
						else
							ChooseDocForDownload();
						RefreshDownloadList();

					}
					Thread.Sleep(Program.r.Next(10, 500));
				}
				if (ThreadStop == false)
					stopNode();
				Thread.Sleep(500);
			}
		}

		//init doc list during function ctor
		private void InitDocList()
		{

			//number of docs that this node has
			int numOfDocs = Program.r.Next(1, Document.SYSTEM_CAPACITY);
			Document tmpDoc;
			for (int i = 0; i < numOfDocs; i++)
			{
				// Redraws until the document is new to this node; this loop never ends if every
				// document is already held.
				do
				{
					tmpDoc = theProgram.returnRandDoc(theProgram);
				} while (DocExists(tmpDoc.returnDocId()));
				int dchunks;
				if (state == 0)
				{
					dchunks = tmpDoc.returnTotalChunks();
				}
				else
				{
					if (state == 1)
					{
						// Random.Next's upper bound is exclusive, so a leecher holds 1 up to
						// total-1 chunks and never a complete copy here, as long as the total is
						// above 1.
						dchunks = Program.r.Next(1, tmpDoc.returnTotalChunks());
					}
					else
					{
						dchunks = 1;
					}
				}

				DocEntry tmpDocEntry = new DocEntry(tmpDoc.returnDocId());
				tmpDocEntry.setDownChunks(dchunks);
				if (dchunks == tmpDoc.returnTotalChunks())
					completedDocs.Add(tmpDocEntry);
				else
					incompleteDocs.Add(tmpDocEntry);
			}
			// and a totaly new doc added that doesnt exist any place in the system.
			do
			{
				tmpDoc = theProgram.returnRandDoc(theProgram);
			} while (DocExists(tmpDoc.returnDocId()));
			DocEntry dentry = new DocEntry(tmpDoc.returnDocId());
			dentry.setDownChunks(tmpDoc.returnTotalChunks());
			completedDocs.Add(dentry);
		}
		// this function chceks if a document is already in the completed or incomplete list
		// to minimize download doubles 
		private bool DocExists(int doc_id)
		{
			if (DocIncomplete(doc_id) || DocComplete(doc_id))
				return true;

			return false;
		}
		//this function checks if doc id id present in the incomplete docs
		private bool DocIncomplete(int doc_id)
		{
			foreach (DocEntry de in incompleteDocs)
			{
				if (de.returnDocId() == doc_id)
					return true;
			}
			return false;
		}
		//this function checks if doc is in the download list
		private bool DocInDownloadList(int doc_id)
		{
			lock (this)
			{
				foreach (DocList de in downloadList)
				{
					if (de.getDocId() == doc_id)
						return true;
				}
				return false;
			}
		}
		//this function chechs if the doc is in the completed docs
		private bool DocComplete(int doc_id)
		{
			foreach (DocEntry de in completedDocs)
			{
				if (de.returnDocId() == doc_id)
					return true;
			}
			return false;
		}
		//function returns reference to the document in the incomplete document id your down in this node
		private DocEntry getIncompleteDoc(int doc_id)
		{
			foreach (DocEntry de in incompleteDocs)
			{
				if (de.returnDocId() == doc_id)
					return de;
			}
			return null;
		}
		public int returnNodeId() { return node_id; }
		public int returnState() { return state; }
		public int getTimer() { return timer; }
		public bool IsConnected()
		{
			lock (this)
			{
				return connected;
			}
		}
	}
}
