namespace App.Analysis
{
    using System;
    using System.Collections.Generic;
    using KryptonUI;
    internal class IndicatorDataCollection : IAssemblyData
    {
        private IIndicatorData _current;
        private List<IIndicatorData> _indicators = new System.Collections.Generic.List<IIndicatorData>();
        public IndicatorDataCollection()
        {
        }
        #region IAssemblyData
        /// <summary>
        /// Выбранный индикатор
        /// </summary>
        public IIndicatorData Current
        {
            get
            {
                if (_indicators.Contains(this._current))
                    return this._current;
                return null;
            }
            set
            {
                if (!_indicators.Contains(value))
                    throw new ArgumentException(Language.iAnalyzer_NoSuchIndicator);
                if (ReferenceEquals(this._current, value))
                    return;
                this._current = value;
                this.OnCurrentChanged();
            }
        }
        protected virtual void OnCurrentChanged()
        {
            if (this.CurrentChanged != null)
            {
                this.CurrentChanged(this);
            }
        }
        public event System.Action<IAssemblyData> CurrentChanged;
        #endregion

        #region ICollection
        /// <summary>
        /// Добавляет индикатор в список
        /// </summary>
        /// <param name="item">Индикатор, который нужно добавить в список показателей</param>
        public void Add(IIndicatorData item)
        {
            _indicators.Add(item);
            if (Count == 1) Current = item;
        }
        /// <summary>
        /// Удаляет индикаторы из списка
        /// </summary>
        public void Clear()
        {
            _indicators.Clear();
        }
        /// <summary>
        /// Проверяет, есть ли данный индикатор в списке
        /// </summary>
        /// <param name="item">Проверяемый индикатор</param>
        /// <returns>Результат проверки</returns>
        public bool Contains(IIndicatorData item)
        {
            return _indicators.Contains(item);
        }
        /// <summary>
        /// Копирует индекаторы в массив.
        /// </summary>
        /// <param name="array">Массив индикаторов</param>
        /// <param name="arrayIndex">Номер элемента массива, с которого начать записывать в него индикаторы</param>
        public void CopyTo(IIndicatorData[] array, int arrayIndex)
        {
            _indicators.CopyTo(array, arrayIndex);
        }
        /// <summary>
        /// Число элементов в перечислении
        /// </summary>
        public int Count { get { return _indicators.Count; } }
        /// <summary>
        /// Проверка возможности изменнения списка индикаторов
        /// </summary>
        public bool IsReadOnly { get { return false; } } // данный класс никогда не сможет предотвратить изменение списка индикаторов
        /// <summary>
        /// Удаляет индикаторы их списка
        /// </summary>
        /// <param name="item">Индикатора, которые нужно удалить</param>
        /// <returns>true,если индикатор был взят из списка, false - если произошла ошибка</returns>
        public bool Remove(IIndicatorData item)
        {
            var removed = _indicators.Remove(item);
            if (Current == null) // если удалился выбранный элемент
            {
                if (Count != 0) // и при этом остались индикаторы в списке
                    Current = _indicators[0]; // - то выбираем первый
            }
            return removed;
        }
        /// <summary>
        /// Возвращает интерфейс для перечисления элементов коллекции
        /// </summary>
        /// <returns>Интерфейс для перечисления</returns>
        public IEnumerator<IIndicatorData> GetEnumerator()
        {
            return _indicators.GetEnumerator();
        }
        /// <summary>
        /// Возвращает интерфейс, позволяющий перебрать элементы коллекции
        /// </summary>
        /// <returns>Интерфейс для перебора</returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _indicators.GetEnumerator();
        }
        /// <summary>
        /// Управляет индикаторами в перечислении
        /// </summary>
        /// <param name="index">Номер индикатора</param>
        /// <returns>Индикатор по переданному номеру</returns>
        public IIndicatorData this[int index]
        {
            get { return _indicators[index]; }
            set { _indicators[index] = value; }
        }
        /// <summary>
        /// Удаляет список индикаторов из перечисления и добавляет новый список
        /// </summary>
        /// <param name="aNewContent">Новый список индикаторов</param>
        public void SetContent(ICollection<IIndicatorData> aNewContent)
        {
            var previousItem = Current;
            Clear();
            foreach (var item in aNewContent)
                _indicators.Add(item);
            if (Count > 0 && ((previousItem == null) || (!ReferenceEquals(Current, previousItem))))
                Current = this[Count - 1];
        }
        #endregion
    }
}
