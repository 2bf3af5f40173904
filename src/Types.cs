using System.Drawing.Printing;

namespace BatchPrinter {
    // Where a row stands in the batch; a fresh row is Ready.
    enum RowState { Ready, Printed, Unconfirmed, Skipped, Failed }

    enum DuplexMode { Off, Manual, Auto }

    // A paper the user can pick. Kind 0 means the printer's default paper; W and H are in
    // hundredths of an inch, short side first.
    sealed class PaperChoice {
        public PaperKind Kind;
        public string Name;
        public int W, H;
    }
}
