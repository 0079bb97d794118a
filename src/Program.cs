using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;

namespace test_thread
{
    public class Program
    {
        public Server theServer = new Server();
        public SharedHistory sHistory = new SharedHistory();
        List<Node> AllNodesList = new List<Node>();
        List<Document> AllDocsList = new List<Document>();
        List<Thread> AllThreads = new List<Thread>();
        public static FileStream file;           //Used for writing stats on a file
        public static StreamWriter sw;

        public static int TEST_WITH_INCENTIVES = 0;
     
        public static int SIMULATION_TIME = 100000;  //MSecs 
        public static int start_time = Environment.TickCount;
        public static int AbortedNodes = 0;

        public static void NodeAborted()
        {
            AbortedNodes++;
        }

        // Every node thread draws from this one generator, and Random is not thread-safe, so each
        // draw is taken under its lock.
        public static Random r = new LockedRandom();

        class LockedRandom : Random
        {
            public override int Next() { lock (this) return base.Next(); }
            public override int Next(int maxValue) { lock (this) return base.Next(maxValue); }
            public override int Next(int minValue, int maxValue) { lock (this) return base.Next(minValue, maxValue); }
            public override double NextDouble() { lock (this) return base.NextDouble(); }
        }

        public static void InitWriter() {
            if (Program.TEST_WITH_INCENTIVES == 0)
                file = new FileStream("peiramata/xwris_incentives/7.txt", FileMode.Create, FileAccess.Write);
            else
                file = new FileStream("peiramata/me_incentives/7.txt", FileMode.Create, FileAccess.Write);
            sw = new StreamWriter(file);
        }

        public static void WriteToStream(string message)
        {
            lock (sw)
            {
                sw.Write(message);
            }
        }

        static void Main(string[] args)
        {
            Program prog = new Program();

            // Busy-waits for SIMULATION_TIME milliseconds; TickCount wraps about every 24.9 days,
            // and the subtraction still gives the right elapsed time across a wrap.
            while (( Environment.TickCount - start_time) < SIMULATION_TIME) {}

            Console.Write("\n\n-----------------Simulation ended. Writing to file!---------------\n\n");

            // The writer must exist before threads are aborted or stats printed, because
            // WriteToStream locks on sw and would throw if it were null.
            InitWriter();

            // Node threads are aborted, and waited for, before the stats are read so the lists stop
            // changing while they are printed.
            foreach (Thread t in prog.AllThreads)
                t.Abort();
            foreach (Thread t in prog.AllThreads)
                t.Join();

            prog.theServer.stopServer();
            prog.sHistory.stopSharedHistory();
            prog.PrintStats(prog);

            sw.Close();
            file.Close();

            Console.Write("\nApplication stopped. Waiting for user...");
            Console.ReadLine();
        }

        public Program()
        {
            InitDocs();
            InitNodes();
        }

        public Node getNode(int id)
        {
            lock (AllNodesList)
            {
                foreach (Node n in this.AllNodesList)
                {
                    if (n.returnNodeId() == id)
                        return n;
                }
            }
            return null;
        }

        public Document getDoc(int id)
        {
            foreach (Document d in AllDocsList)
            {
                if (d.returnDocId() == id)
                    return d;
            }
            return null;
        }

        public Document returnRandDoc(Program pr)
        {
            int randId;
            // The upper bound is exclusive, so ids run from 0 to SYSTEM_CAPACITY - 1, as in InitDocs.
            randId = r.Next(0, Document.SYSTEM_CAPACITY);
            foreach (Document d in pr.AllDocsList)
            {
                if (d.returnDocId() == randId)
                    return d;
            }
            return null;
        }

        private void PrintStats(Program pr)
        {
            Program.WriteToStream("\n\n---------------STATISTICS---------------\n\n");

            //Print Node Info           
            Program.WriteToStream("\n\t\tNODES\n");
            foreach (Node n in this.AllNodesList)
            {
                Program.WriteToStream(string.Concat("\nNode ", n.returnNodeId(), " (", n.returnState(), "):\n"));
                n.printCompletedDocs();
                n.printIncompleteDocs();
                n.printDownloadList();
                n.printUploadList();
                n.printPrivateHistory();   //Print collected info about others we have seen so far
            }

            Program.WriteToStream("\n\n\t\tSHARED HISTORY\n");
            this.sHistory.PrintSharedHistory();
            Program.WriteToStream("\n\n\n-------------END STATISTICS-------------\n\n");
        }

        private void InitNodes()       //Creates the initial nodes threads
        {
            for (int i = 0; i < Server.SERVER_CAPACITY; i++)
            {
                ThreadStart nodeJoin = new ThreadStart(createNode);
                Thread nodeThread = new Thread(nodeJoin);

                this.AllThreads.Add(nodeThread);
                nodeThread.Start();
            }
        }

        private void createNode()
        {
            // The random id is not checked for uniqueness.
            Node new_node = new Node(theServer, r.Next(), this, sHistory);
            lock (AllNodesList)
            {
                this.AllNodesList.Add(new_node);
            }
            new_node.nodeFunc();
            
        }

        private void InitDocs()
        {
            for (int i = 0; i < Document.SYSTEM_CAPACITY; i++)
            {
                // This value is never used; the Document constructor draws its own chunk count.
                int chunks = r.Next(1, Document.MAX_NUM_OF_CHUNKS);
                Document d = new Document(i);
                this.AllDocsList.Add(d);
            }
                     
        }

    }
}
