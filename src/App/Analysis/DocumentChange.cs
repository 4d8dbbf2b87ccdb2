/*
 * Records one change to a changeable document with a creation-order sequence number, a creation
 * timestamp and mutable handling state; the copy constructor duplicates every field, so a copy
 * keeps the original's place in order.
 */
namespace App.Analysis
{
    internal sealed class DocumentChange
    {
        private static int nextSequence;

        public readonly int Sequence;

        public readonly IChangeableDocument Document;

        public Krypton.DocumentChangeType ChangeType;

        public readonly System.DateTime Timestamp;

        public bool IsHandled;

        public bool IsSynced;

        public System.DateTime StartedAt = System.DateTime.MaxValue;


        public DocumentChange(IChangeableDocument document, Krypton.DocumentChangeType changeType)
        {
            Document = document;
            ChangeType = changeType;
            Timestamp = System.DateTime.Now;
            // Post-increment of the shared counter, so the first change gets 0 and the next 1.
            Sequence = nextSequence++;
        }


        public DocumentChange(DocumentChange other)
        {
            Document = other.Document;
            ChangeType = other.ChangeType;
            Timestamp = other.Timestamp;
            StartedAt = other.StartedAt;
            IsHandled = other.IsHandled;
            // The copy reuses the original's sequence rather than drawing a new number from the
            // counter.
            Sequence = other.Sequence;
            IsSynced = other.IsSynced;
        }
    }
}
