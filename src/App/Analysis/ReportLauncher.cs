namespace App.Analysis
{
    using System;
    using Krypton;
    using KryptonVersion;
    using CLRTools;
    using System.Diagnostics;
    using System.IO;
    using Geometry;
    internal class ReportLauncher : IProductInfo
    {
        #region Поля
        /// <summary>
        /// Псевдоним анализатора
        /// </summary>
        private readonly string _title;
        /// <summary>
        /// Путь к исполняемому файлу анализатора
        /// </summary>
        private readonly string _executablePath;
        /// <summary>
        /// Текущая модель
        /// </summary>
        private readonly IChangeableDocument _document;
        #endregion

        #region Конструктор
        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="aModel">Модель</param>
        public ReportLauncher(IChangeableDocument aModel)
        {
            this.ReadRegistrySettings(out _title,
                out _executablePath);
            this.Analyze = new System.EventHandler(this.RunAnalyzer);
            this._document = aModel;
        }
        #endregion
        #region Приватные методы
        /// <summary>
        /// Обработчик, запускающий анализ модели
        /// </summary>
        private event EventHandler Analyze;

        /// <summary>
        /// Определяет псеводним и название анализатора с помощью реестра.
        /// </summary>
        /// <param name="aTitle">Псевдоним</param>
        /// <param name="aExecutablePath">Путь к исполняемому файлу</param>
        private void ReadRegistrySettings(out string aTitle, out string aExecutablePath)
        {
            const string Base = "Simulator";
            string companyName = null, productName = null;
            AssemblyUtils.GetCompanyAndProduct(GetType(), ref companyName, ref productName);
            aTitle = null;
            aExecutablePath = null;

            var buildInformation = new BuildInformation();
            var releaseIndex = buildInformation.GetReleaseNumber() + buildInformation.GetRevisionString();

            var keyName = $"Software\\{companyName}\\{Base}\\{releaseIndex}";
            aTitle = RegistryUtils.GetValue(RegistryUtils.Key.LocalMachine, keyName, "Executable", RegistryUtils.RegistryView.Registry64);
            if ((aExecutablePath = RegistryUtils.GetValue(RegistryUtils.Key.LocalMachine, keyName, "Location", RegistryUtils.RegistryView.Registry64)) != null)
            {
                aExecutablePath = Path.Combine(aExecutablePath, Language.iAnalyzer_ExecutableFileName);
                if (!File.Exists(aExecutablePath))
                    aExecutablePath = null;
            }
            if (aTitle == null)
                aTitle = String.Format("{0}.{1}", companyName, Base);
        }
        #endregion

        #region IProductInfo
        /// <summary>
        /// Адрес справки
        /// </summary>
        public Uri HelpUrl { get { return null; } }
        /// <summary>
        /// Возвращает псевдоним анализатора
        /// </summary>
        public string Title { get { return this._title; } }
        /// <summary>
        /// Видимость анализатора
        /// </summary>
        public bool IsVisible { get { return false; } }
        /// <summary>
        /// Проверка готовности анализатора. Можно ли запустить поиск в поомощью данного анализатора?
        /// </summary>
        /// <returns>Анализатор готов к использованию?</returns>
        public bool IsEnabled
        {
            get
            {
                if (this._executablePath == null) return false;
                if (_document == null || _document.Model == null ||
                (_document.Model.FacetRep == null || _document.Model.FacetRep.Triangles == null ||
                _document.Model.FacetRep.Triangles.Count <= 0)) return false;
                return true;
            }
        }
        /// <summary>
        /// Обработчик, запускающий анализ модели
        /// </summary>
        public EventHandler Changed { get { return this.Analyze; } }

        #endregion

        #region Обработчик событий
        /// <summary>
        /// Проводит анализ модели с помощью исполняемого файла
        /// </summary>
        /// <param name="aSender">Объект, который является инициатором события</param>
        /// <param name="e">Контейнер для данных события</param>
        private void RunAnalyzer(object aSender, EventArgs e)
        {
            try
            {
                PropertyFileWriter propertyFile =
                    new PropertyFileWriter(new ModelDescription(_document.Model, _document.DocumentName));
                propertyFile.Save(false);
                using var process = new Process()
                {
                    StartInfo = new ProcessStartInfo
                    (Language.iGeometry_QuotationMark + this._executablePath + Language.iGeometry_QuotationMark,
                    Language.iGeometry_QuotationMark + propertyFile.FilePath + Language.iGeometry_QuotationMark)
                };
                process.Start();
            }
            catch (Exception exc)
            {
                Trace.WriteLine(Language.iGeometry_Exception + exc.Message);
                (aSender as KryptonUI.IKryptonUI)?.ShowMessageBox(exc.Message, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }
        #endregion

    }
}
