/*
 * Declares a collection that tracks documents for analysis. Documents are registered either with a
 * change type or as a DocumentChange. Subscribers are told when entries are added, removed,
 * started or ignored, and a document can also be analysed immediately.
 */
using CLRTools;
using Krypton;
using System;

namespace App.Analysis
{
  interface IDocumentCollection
  {
    event Action<DocumentChange> Added;
    event Action<DocumentChange> Removed;
    event Action<DocumentChange> Started;
    event Action<DocumentChange> Ignored;
    void Register(IChangeableDocument document, DocumentChangeType changeType);
    void Register(DocumentChange change);
    void AnalyseNow(IChangeableDocument document);
    DocumentChange[] Documents { get; }
    bool Contains(IChangeableDocument document);
    bool IsIgnored(IChangeableDocument document);
    bool IsRegistered(IChangeableDocument document);
    void Clear();
  }
}
