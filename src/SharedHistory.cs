/*
 * Builds a shared tally of the chunks each node has uploaded and downloaded, from reports naming
 * an uploader, a downloader, a document and a chunk count. The first report for a given triple
 * adds its count to both nodes' totals and parks a pending record. A second report with the same
 * triple removes that record, and if its count differs, it undoes the first counts and records a
 * disagreement. All updates and the per-node lookups run under a lock on this object. The totals
 * are printed at the end of the run, with a ratio for each node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace test_thread
{
    public class SharedHistory
    {
        private Thread shThread;
        /// <summary>
        /// One tally per node id, created the first time a report names that node.
        /// </summary>
        private List<SharedHistoryNode> shistory = new List<SharedHistoryNode>();
        /// <summary>
        /// Reports still waiting for a partner report, matched by uploader, downloader and document
        /// id.
        /// </summary>
        private List<TempHistory> tmpHistory = new List<TempHistory>();
        public bool ThreadStop = false;
        private int disagreements =0;
        /// <summary>
        /// Counts every report, so a matched pair adds two.
        /// </summary>
        private int transactions=0;

        public SharedHistory()
        {
            ThreadStop = false;
            disagreements = 0;
            transactions = 0;
            StartThread();
        }

        public void PrintSharedHistory()
        {
            double node_ratio =0; 
            foreach (SharedHistoryNode n in shistory)
            {
                // One is added to both sides so a node with no downloads still gets a finite
                // ratio: upload 9 and download 4 give 10 / 5 = 2.0, and upload 3 and download 0
                // give 4.0.
                node_ratio = Convert.ToDouble((n.returnUpload()+1)) / Convert.ToDouble((n.returnDownload()+1));
                Program.WriteToStream(string.Concat("\tNode: ", n.returnNodeId(), " Upload: ", n.returnUpload(), ", Download: ", n.returnDownload(), ", Ratio: ", node_ratio , "\n"));
            }
            Program.WriteToStream(string.Concat("\n\tDisagreements = ", disagreements));
            // Halved so that the pair of reports for one transfer counts once.
            Program.WriteToStream(string.Concat("\n\tTransactions = ", transactions / 2));
        }

        public void stopSharedHistory()
        {
            ThreadStop = true;
            try
            {
                if ((ThreadStop == true) && shThread.IsAlive)
                {
                    shThread.Abort();  
                }
            }
            catch (ThreadAbortException abortException)
            {
                Program.WriteToStream(abortException.Message);
            }
            finally
            {
                Console.Write("Shared History Aborted\n");
            }
        }

        public void UpdateSharedHistory(int upNode, int downNode, int docId, bool UpOrDown, int numOfChunks)
        {
            lock (this)
            {
                // Every call counts, whether it opens a pending record or closes one.
                transactions+=1;
                SharedHistoryNode up_temp, down_temp;
                if (UpOrDown==true)
                {
                    // Looks for the partner report with the same uploader, downloader and document
                    // id; the first match found is used.
                    TempHistory temp = entryExists(upNode, downNode, docId);
                    if (temp != null)
                    {   //update shared history (nodes of this transaction have already submitted their history)
                        // Example: the first report gave 4 chunks for uploader A and downloader B,
                        // which added 4 to A's upload and B's download. A second report giving 3
                        // subtracts those 4 again, returning both to their earlier values, takes 3
                        // off B's upload, and counts one disagreement. A second report that also
                        // gives 4 changes no totals.
                        if (temp.returnNumChunks() != numOfChunks)
                        { //found document with given id and different number of chunks that the other one
                            if ((up_temp = shExists(upNode)) == null)
                            {   //create new node
                                up_temp = new SharedHistoryNode(upNode);
                                shistory.Add(up_temp);
                            }
                            if ((down_temp = shExists(downNode)) == null)
                            {   //create new node
                                down_temp = new SharedHistoryNode(downNode);
                                shistory.Add(down_temp);
                            }
                            up_temp.DecUpload(temp.returnNumChunks());   //decrease upload of transaction that was in mindset
                            down_temp.DecDownload(temp.returnNumChunks());
                            down_temp.DecUpload(numOfChunks);
                            disagreements+=1;
                        }
                        // The pending record is dropped whether or not the counts agreed, so a
                        // third report for the same triple opens a new pending record.
                        tmpHistory.Remove(temp);
                    }
                    else
                    {   //other node has not submitted history
                        // Totals are raised on the first report alone, before any partner report
                        // confirms them.
                        if ((up_temp = shExists(upNode)) == null)
                        {   //create new node
                            up_temp = new SharedHistoryNode(upNode);
                            shistory.Add(up_temp);
                        }
                        up_temp.IncUpload(numOfChunks);
                        if ((down_temp = shExists(downNode)) == null)
                        {   //create new node
                            down_temp = new SharedHistoryNode(downNode);
                            shistory.Add(down_temp);
                        }
                        down_temp.IncDownload(numOfChunks);
                        //create new transaction entry in temp list of unmatched transactions
                        tmpHistory.Add(new TempHistory(upNode, downNode, numOfChunks, docId));
                    }
                }
                else
                {
                    // Matching here also uses the exact triple, with the same undo when a count
                    // differs.
                    TempHistory temp = entryExists(upNode, downNode, docId);
                    if (temp != null)
                    {   //update shared history (nodes of this transaction have already submitted their history)
                        if (temp.returnNumChunks() != numOfChunks)
                        { //found document with given id and different number of chunks that the other one
                            if ((up_temp = shExists(upNode)) == null)
                            {   //create new node
                                up_temp = new SharedHistoryNode(upNode);
                                shistory.Add(up_temp);
                            }
                            if ((down_temp = shExists(downNode)) == null)
                            {   //create new node
                                down_temp = new SharedHistoryNode(downNode);
                                shistory.Add(down_temp);
                            }
                            up_temp.DecUpload(temp.returnNumChunks());   //decrease upload of transaction that was in mindset
                            down_temp.DecDownload(temp.returnNumChunks());
                            down_temp.DecUpload(numOfChunks);
                            disagreements++;
                        }
                        tmpHistory.Remove(temp);
                    }
                    else
                    {   //other node has not submitted history
                        if ((up_temp = shExists(upNode)) == null)
                        {   //create new node
                            up_temp = new SharedHistoryNode(upNode);
                            shistory.Add(up_temp);
                        }
                        up_temp.IncUpload(numOfChunks);
                        if ((down_temp = shExists(downNode)) == null)
                        {   //create new node
                            down_temp = new SharedHistoryNode(downNode);
                            shistory.Add(down_temp);
                        }
                        down_temp.IncDownload(numOfChunks);
                        //create new transaction entry in temp list of unmatched transactions
                        tmpHistory.Add(new TempHistory(upNode, downNode, numOfChunks, docId));
                    }
                }
            }
        }

        /// <summary>
        /// Linear search by node id that returns null when the node has no tally yet. It takes no
        /// lock of its own, and UpdateSharedHistory calls it while holding its lock.
        /// </summary>
        public SharedHistoryNode shExists(int nodeId)
        {
            foreach (SharedHistoryNode n in shistory)
            {
                if (n.returnNodeId() == nodeId)
                    return n;
            }
            return null;
        }

        /// <summary>
        /// Matches all three fields exactly, so a report with the uploader and downloader swapped
        /// does not pair.
        /// </summary>
        public TempHistory entryExists(int up_node, int down_node, int doc_id)
        {
            foreach (TempHistory n in tmpHistory)
            {
                if (n.returnUpNode() == up_node && n.returnDownNode() == down_node && n.returnDocId() == doc_id)
                    return n;
            }
            return null;
        }

        private void StartThread()
        {
            ThreadStop = false;
            ThreadStart threadFunc = new ThreadStart(sharedHistoryFunc);
            shThread = new Thread(threadFunc);
            shThread.Name = "Shared History";
            shThread.Start();
        }

        private void sharedHistoryFunc()
        {

        }

        /// <summary>
        /// Returns 0 for a node with no tally, the same as for a node whose counts net to zero. It
        /// reads under the same lock as the updates, so the list is not walked while it grows.
        /// </summary>
        public long getSharedUpload(int nodeId)
        {
            lock (this)
            {
                foreach (SharedHistoryNode n in shistory)
                {
                    if (n.returnNodeId() == nodeId)
                        return n.returnUpload();
                }
                return 0;
            }
        }

        /// <summary>
        /// Uses the same lookup as getSharedUpload, but returns the download total.
        /// </summary>
        public long getSharedDownload(int nodeId)
        {
            lock (this)
            {
                foreach (SharedHistoryNode n in shistory)
                {
                    if (n.returnNodeId() == nodeId)
                        return n.returnDownload();
                }
                return 0;
            }
        }


    }
}
