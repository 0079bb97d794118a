/*
 * Holds one node's listing as the server keeps it: the node id and the documents it offers, which
 * the server searches by document id and prints when listing connected nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace test_thread
{
    public class Entry
    {
        private int nodeId;
        private List<DocEntry> docList = new List<DocEntry>();

        public Entry(int id)
        {
            nodeId = id;
        }

        public void PrintDocList()
        {
            int i=1;
            Program.WriteToStream("\tDocs: ");
            // Writes a comma between ids but not after the last one, so ids 3 and 7 print as "3
            // ,7".
            foreach (DocEntry d in docList)
            {
                Program.WriteToStream(d.returnDocId().ToString());
                if (i< docList.Count)
                    Program.WriteToStream(" ,");
                i++;
            }
            Program.WriteToStream("\n");
        }

        public int returnEntryNodeId()
        {
            return nodeId;
        }

        public bool SearchDocList(int doc_id)
        {
            foreach (DocEntry d in docList)
            {
                if (d.returnDocId() == doc_id)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Stores the passed list by reference, so later changes to that list show through here.
        /// </summary>
        public void SetDocList(List<DocEntry> tempList)
        {
            docList = tempList;
        }

    }
}
