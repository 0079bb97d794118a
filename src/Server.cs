/*
 * Keeps a shared directory of connected nodes and the documents each offers, so nodes can find
 * which peers hold a given document. A node joins with its current document list, may refresh that
 * list, searches a document id to get candidate node ids, and leaves by its id. Every access to
 * the directory list takes a lock on that list, because node threads call in concurrently.
 * Construction starts a named background thread at once, and stopServer aborts it if it is still
 * alive.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace test_thread
{
    public class Server
    {
        private Thread sThread;
        private List<Entry> entries = new List<Entry>();
        public bool ThreadStop = false; 
        private int timestamp;

        public void PrintConnectedNodes()
        {
            lock (entries)
            {
                foreach (Entry e in entries)
                {
                    Program.WriteToStream(string.Concat("Node: ", e.returnEntryNodeId(), "\n"));
                    e.PrintDocList();
                }
            }
        }

        public Server()
        {
            ThreadStop = false;
            timestamp = 0;
            StartThread();
        }

        /// <summary>
        /// Program also starts exactly this many node threads.
        /// </summary>
        public static int SERVER_CAPACITY = 15;
        public static int STARTER_TIME = 5;

        public void setTimestamp()
        {
            // Locked so that concurrent increments from node threads are not lost.
            lock (this)
            {
                timestamp += 1;
            }
        
        }

        public int getTimestamp()
        {
            return this.timestamp;
        }

        public void JoinServer(Node n)
        {
            // The entry and its document list are built before the lock is taken, so the lock is
            // held only for the insertion.
            Entry ent = new Entry(n.returnNodeId());
            ent.SetDocList(n.RefreshDocList());
            lock (entries)
            {
                entries.Add(ent);
            }
        }

        public void LeaveServer(Node n)
        {
            lock (entries)
            {
                foreach (Entry e in entries)
                {
                    if (e.returnEntryNodeId() == n.returnNodeId())
                    {
                        // Returning straight after Remove ends the loop before the enumerator sees
                        // the changed list, which would throw; only the first entry with this id
                        // is removed.
                        entries.Remove(e);
                        return;
                    }
                }
            }
        }

        public List<int> SearchNodes(int doc_id)
        {
            List<int> candidate_nodes = new List<int>();
            lock (entries)
            {
                foreach (Entry e in entries)
                {
                    if (e.SearchDocList(doc_id) == true)
                        candidate_nodes.Add(e.returnEntryNodeId());
                }
            }
            // Empty when no joined node lists the document.
            return candidate_nodes;
        }

        public void stopServer()
        {
            ThreadStop = true;
            try
            {
                if ((ThreadStop == true) && sThread.IsAlive)
                {
                    sThread.Abort();
                }
            }
            catch (ThreadAbortException abortException)
            {
                Program.WriteToStream(abortException.Message);
            }
            finally
            {
                Program.WriteToStream("Server aborted\n");
            }
        }

        public void RefreshNode(Node n)   //Nodes can call this function to refresh their doc list
        {
            int id = n.returnNodeId();
            Entry e = returnEntry(id);
            e.SetDocList(n.RefreshDocList());
        }

        private void StartThread()
        {
            ThreadStop = false;
            ThreadStart threadFunc = new ThreadStart(serverFunc);
            sThread = new Thread(threadFunc);        //Main thread for the server
            sThread.Name = "Server";
            sThread.Start();
        }

        private void serverFunc()         
        {
            while (true) { }    
        }

        private Entry returnEntry(int nodeId)
        {
            lock (entries)
            {
                foreach (Entry e in entries)
                {
                    if (e.returnEntryNodeId() == nodeId)
                    {
                        return e;
                    }
                }
            }
            // Reached when no joined node has this id.
            return null;
        }

    }
}
