using System;
using System.Diagnostics;

namespace Geometry.Inspectors
{
    /// <summary>
    /// Класс для определения предпочтительного направления вытягивания для воксельной модели.
    /// </summary>
    public class PullDirectionInspector
    {
        #region Поля
        /// <summary>
        /// Текущая модель, для которой будет определяться направление вытягивания.
        /// </summary>
        private readonly IVoxelMesh _mesh;
        /// <summary>
        /// Процент вокселей, у которых обнаружен поднутрения по оси X. 
        /// В процентах числа крайни в данной оси. Укажите число от 0 до 100
        /// </summary>
        private readonly double _xUndercuts;
        /// <summary>
        /// Процент вокселей, у которых обнаружен поднутрения по оси Y. 
        /// В процентах числа крайни в данной оси. Укажите число от 0 до 100
        /// </summary>
        private readonly double _yUndercuts;
        /// <summary>
        /// Процент вокселей, у которых обнаружен поднутрения по оси Z. 
        /// В процентах числа крайни в данной оси. Укажите число от 0 до 100
        /// </summary>
        private readonly double _zUndercuts;
        #endregion

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="aMesh">Модель</param>
        /// <param name="aXUndercuts">% вокселей с поднутрением по оси X</param>
        /// <param name="aYUndercuts">% вокселей с поднутрением по оси Y</param>
        /// <param name="aZUndercuts">% вокселей с поднутрением по оси Z</param>
        public PullDirectionInspector(IVoxelMesh aMesh, double aXUndercuts, double aYUndercuts, double aZUndercuts)
        {
            ExceptionIfOutOfBounds(ref aXUndercuts);
            ExceptionIfOutOfBounds(ref aYUndercuts);
            ExceptionIfOutOfBounds(ref aZUndercuts);

            _mesh = aMesh;
            _xUndercuts = aXUndercuts;
            _yUndercuts = aYUndercuts;
            _zUndercuts = aZUndercuts;
        }
        #region Приватные методы
        /// <summary>
        /// Проверит, что число лежит в пределах от 0 до 100, и обнулит значения меньше 0.01
        /// </summary>
        /// <param name="aValue">Проверяемое значение в процентах</param>
        private void ExceptionIfOutOfBounds(ref double aValue)
        {
            if (aValue < 0d || aValue > 100d)
            {
                Trace.WriteLine(Language.iGeometry_WrongValue);
                throw new ArgumentException();
            }
            if (aValue < 0.01)
                aValue = 0;
        }
        /// <summary>
        /// Вычисляет подходящее направление вытягивания.
        /// </summary>
        private Axis ClassicMethod()
        {
            Box b = _mesh.BoundingBox;
            double YZArea = b.Height * b.Depth;
            double XZArea = b.Width * b.Depth;
            double XYArea = b.Width * b.Height;

            if (YZArea == XZArea && YZArea == XYArea)
                return Axis.Z; // всё равно

            var largestArea = Math.Max(YZArea, Math.Max(XZArea, XYArea));
            if (largestArea == YZArea)
                return Axis.X;
            else if (largestArea == XZArea)
                return Axis.Y;
            return Axis.Z;
        }
        #endregion

        #region Открытые методы
        /// <summary>
        /// Вернёт подходящее направление вытягивания.
        /// </summary>
        /// <returns>Ось, вдоль которой лучше вытягивать модель во время печати</returns>
        public virtual Axis GetPullDirection()
        {
            if (_xUndercuts >= 50 && _yUndercuts >= 50 && _zUndercuts >= 50) return ClassicMethod();
            if (_xUndercuts == 0 && _yUndercuts == 0 && _zUndercuts == 0) return ClassicMethod();
            var leastUndercut = Math.Min(_xUndercuts, Math.Min(_yUndercuts, _zUndercuts));
            if (leastUndercut == _zUndercuts) return Axis.Z;
            if (leastUndercut == _yUndercuts) return Axis.Y;
            return Axis.X;
        }
        #endregion
    }
}
