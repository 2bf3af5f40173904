using System.Collections.Generic;

namespace BatchPrinter {
    // Per-row state shared between UI thread and worker (Pages is volatile int - atomic on CLR)
    class RowData {
        public string Path;
        public RowState State;
        public List<int> JobIds = new List<int>();
        /// <summary>
        /// Volatile makes the worker's latest count visible to the UI thread without locking.
        /// </summary>
        public volatile int Pages;
    }
}
