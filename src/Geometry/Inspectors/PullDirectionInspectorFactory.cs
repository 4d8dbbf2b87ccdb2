using System;

namespace Geometry.Inspectors
{
    public class PullDirectionInspectorZAxis : PullDirectionInspector
    {
        public PullDirectionInspectorZAxis(IVoxelMesh aMesh, double aXUndercuts, double aYUndercuts, double aZUndercuts)
            : base(aMesh, aXUndercuts, aYUndercuts, aZUndercuts)
        {
        }

        public override Axis GetPullDirection()
        {
            return Axis.Z;
        }
    }
    /// <summary>
    /// Фабрика для выдачи инспекторов по умолчанию
    /// </summary>
    public static class PullDirectionInspectorFactory
    {
        #region Поля
        private static Type myProductType = typeof(PullDirectionInspector);
        #endregion
        /// <summary>
        /// Позволяет изменить тип объекта, производимый фабрикой
        /// </summary>
        /// <param name="aType"></param>
        /// <exception cref="ArgumentNullException"></exception>
        public static void SetFactoryProduct(Type aType)
        {
            if (aType == null)
                throw new ArgumentNullException(Language.iGeometry_WrongType);
            myProductType = aType;
        }
        /// <summary>
        /// Выдаст подходящий инспектор
        /// </summary>
        /// <param name="aMesh">Текущая модель</param>
        /// <param name="aXUndercuts">% вокселей, обнаруживших поднутрение по оси X</param>
        /// <param name="aYUndercuts">% вокселей, обнаруживших поднутрение по оси Y</param>
        /// <param name="aZUndercuts">% вокселей, обнаруживших поднутерние по оси Z</param>
        /// <returns></returns>
        public static PullDirectionInspector Create(IVoxelMesh aMesh, double aXUndercuts, double aYUndercuts, double aZUndercuts)
        {
            var instance = Activator.CreateInstance(myProductType, aMesh, aXUndercuts, aYUndercuts, aZUndercuts);
            if (instance != null && instance is PullDirectionInspector)
                return instance as PullDirectionInspector;
            return new PullDirectionInspector(aMesh, aXUndercuts, aYUndercuts, aZUndercuts);
        }
    }
}
