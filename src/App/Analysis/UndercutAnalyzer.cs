namespace App.Analysis
{
    using System;
    internal partial class UndercutAnalyzer
    {
        #region Поля
        /// <summary>
        /// Текущая модель
        /// </summary>
        private readonly Geometry.IVoxelMesh _mesh;
        /// <summary>
        /// Список потенциальных поднутрений (фальшивые)
        /// </summary>
        private bool[,,] _potentialUndercuts;
        /// <summary>
        /// Список реальных поднутрений
        /// </summary>
        private double[] _undercuts;
        /// <summary>
        /// Граница, после которой поднутрения считаются реальными
        /// </summary>
        private const double UndercutThreshold = 90;
        #endregion

        #region Конструктор
        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="aVoxelMesh">Модель воксельного куба</param>
        public UndercutAnalyzer(Geometry.IVoxelMesh aVoxelMesh)
        {
            this._mesh = aVoxelMesh;
            this._potentialUndercuts = new bool[this._mesh.MeshWidth, this._mesh.MeshHeight, this._mesh.MeshDepth];
            Array.Clear(this._potentialUndercuts, 0, this._potentialUndercuts.Length);
            this._undercuts = new double[this._mesh.MeshDepth];
            Array.Clear(this._undercuts, 0, this._undercuts.Length);
            this.CalculateUndercuts();
        }
        #endregion

        #region Приватные методы
        /// <summary>
        /// Проходит по строке вокселей и вычисляет поднутрения.
        /// </summary>
        /// <param name="aFrom">Начало перехода</param>
        /// <param name="aTo">Конец</param>
        /// <param name="aRow">Параметр для определения текущей строки вокселей</param>
        /// <param name="aColumn">Параметр для определения текущей строки вокселей</param>
        /// <param name="aTransitionAllowed">Метка, разрешающая ещё один переход в строке</param>
        /// <returns>false, если в строке встретился лишний переход</returns>
        private bool ScanRow(ulong aFrom, ulong aTo, ulong aRow, ulong aColumn, bool aTransitionAllowed)
        {
            var ascending = aFrom < aTo;
            var inRange = ascending ?
                            aFrom < aTo : aFrom > aTo;
            while (inRange)
            {
                var value = _mesh[aRow, aColumn, aFrom];
                if ((value != 0) != aTransitionAllowed)     // воксели и переход - одного знака?
                {
                    if (aTransitionAllowed)
                        aTransitionAllowed = false;       // не один - значит поднутрение
                    else
                        return false;       // два раза - надоело, выходим
                }
                if (ascending)
                {
                    aFrom++;
                    inRange = aFrom < aTo;
                }
                else
                {
                    aFrom--;
                    inRange = aFrom > aTo;
                }
            }
            return true;
        }

        private static double GetPercentAboveThreshold(double[] aValues)
        {
            UInt64 count = 0;
            foreach (var value in aValues)
                if (value >= UndercutThreshold)
                    count++;
            return (double)count / ((double)aValues.Length) * 100;
        }
        #endregion

        #region Открытые методы
        /// <summary>
        /// Проверяет, есть ли на текущей стадии поднутрения
        /// </summary>
        /// <returns>Результат проверки</returns>
        public bool HasUndercut()
        {
            foreach (var undercut in this._undercuts)
                if (undercut >= UndercutThreshold)
                    return true;
            return false;
        }

        public bool HasUndercut(ulong aLayer)
        {
            return this.GetUndercutPercent(aLayer) >= UndercutThreshold;
        }

        public double GetUndercutPercent(ulong aLayer)
        {
            return this._undercuts[aLayer];
        }

        public double GetOverallUndercutPercent()
        {
            return GetPercentAboveThreshold(this._undercuts);
        }
        public double GetUndercutPercentOfCopy()
        {
            var list = new System.Collections.Generic.List<double>();
            list.InsertRange(0, this._undercuts);
            double[] barray = new double[this._mesh.MeshDepth];
            list.CopyTo(0, barray, 0, barray.Length);
            return GetPercentAboveThreshold(barray);
        }
        #endregion
    }
}
