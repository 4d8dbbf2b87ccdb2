/*
 * Keeps one helper per document and gives each helper its own editable list of data providers.
 * GetHelper looks a document up in a static registry and creates and registers a helper only when
 * none matches. Clear empties the provider list and also drops the helper from the registry. The
 * indexer and GetAt return null past the end of the list instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Krypton
{
    /// <summary>
    /// Для хранения сборок используйте массив из таких вот хелперов
    /// </summary>
    public class AssemblyDocHelper<TAssemblyDoc> : IAssembly
    {
        /// <summary>
        /// Сборка может быть только одна, что объясняется разделением видов операций над документом
        /// </summary>
        private TAssemblyDoc myAssemblyDoc;
        /// <summary>
        /// Провайдеры данных сборки
        /// </summary>
        private List<IDataProvider> myProviders = new List<IDataProvider>();
        /// <summary>
        /// The constructor is private, so helpers come only from GetHelper, and a document is
        /// registered at most once.
        /// </summary>
        private AssemblyDocHelper(TAssemblyDoc aAssembly)
        {
            myAssemblyDoc = aAssembly;
        }

        /// <summary>
        /// The field is static in a generic class, so each TAssemblyDoc type argument has its own
        /// separate registry.
        /// </summary>
        private static List<AssemblyDocHelper<TAssemblyDoc>> myHelpers = new List<AssemblyDocHelper<TAssemblyDoc>>();
        public static AssemblyDocHelper<TAssemblyDoc> GetHelper(TAssemblyDoc aAssembly)
        {
            // The null check must come first, because the search below calls Equals on aAssembly
            // itself.
            if (aAssembly == null)
            {
                throw new ArgumentNullException(Language.iKryptonDoc_AssemblyIsIncorrect);
            }
            // The search is linear and uses Equals, so two distinct documents that compare equal
            // share one helper.
            foreach (var helpedDoc in AssemblyDocHelper<TAssemblyDoc>.myHelpers)
            {
                if (aAssembly.Equals(helpedDoc.myAssemblyDoc))
                {
                    return helpedDoc;
                }
            }
            var item = new AssemblyDocHelper<TAssemblyDoc>(aAssembly);
            AssemblyDocHelper<TAssemblyDoc>.myHelpers.Add(item);
            return item;
        }
        #region ICollection<IDataProvider>
        public void Add(IDataProvider item)
        {
            myProviders.Add(item);
        }

        public void Clear()
        {
            myProviders.Clear();
            // After Clear, GetHelper for the same document builds a new, empty helper. This
            // instance stays usable but is no longer registered.
            AssemblyDocHelper<TAssemblyDoc>.myHelpers.Remove(this);
        }

        public bool Contains(IDataProvider item)
        {
            return myProviders.Contains(item);
        }

        public void CopyTo(IDataProvider[] array, int arrayIndex)
        {
            myProviders.CopyTo(array, arrayIndex);
        }

        public int Count
        {
            get { return myProviders.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        public bool Remove(IDataProvider item)
        {
            return myProviders.Remove(item);
        }

        public IEnumerator<IDataProvider> GetEnumerator()
        {
            return myProviders.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return myProviders.GetEnumerator();
        }
        #endregion
        #region IAssembly
        /// <summary>
        /// Возвращает провайдера по номеру или null, если номер за пределами списка
        /// </summary>
        /// <param name="index">Номер элемента</param>
        /// <returns>IDataProvider</returns>
        public IDataProvider this[int index]
        {
            // With Count 3, index 3 returns null. A negative index still reaches the List indexer,
            // which throws ArgumentOutOfRangeException.
            get { return Count <= index ? null : myProviders[index]; }
        }

        public IDataProvider GetAt(int index)
        {
            return this[index];
        }
        #endregion
    }
}
