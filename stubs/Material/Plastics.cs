// Stand-in for the Material library (not available): the resin database, read from Plastics.xml next to this assembly.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Xml;

namespace Material
{
    public class Plastics
    {
        private const string kFileName = "Plastics.xml";

        private static readonly object sLock = new object();
        private static Plastics sDB;

        private readonly Dictionary<string, Plastic> mById = new Dictionary<string, Plastic>(StringComparer.Ordinal);
        private readonly List<Plastic> mPlastics = new List<Plastic>();

        private Plastics(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            foreach (XmlElement element in doc.DocumentElement.SelectNodes("Plastic"))
            {
                Plastic plastic = ReadPlastic(element);
                if (mById.ContainsKey(plastic.Id))
                    throw new InvalidDataException(kFileName + ": material id '" + plastic.Id + "' appears twice.");
                mById.Add(plastic.Id, plastic);
                mPlastics.Add(plastic);
            }
            All = new ReadOnlyCollection<Plastic>(mPlastics);
        }

        /// <summary>The database, loaded on first use.</summary>
        public static Plastics GetDB()
        {
            lock (sLock)
            {
                if (sDB == null)
                    sDB = new Plastics(Path.Combine(Path.GetDirectoryName(typeof(Plastics).Assembly.Location), kFileName));
                return sDB;
            }
        }

        /// <summary>Every plastic in the database, in file order.</summary>
        public IEnumerable<Plastic> All { get; }

        /// <summary>The plastic with this id, or null when the database has none.</summary>
        public Plastic GetPlastic(string id)
        {
            if (id == null)
                return null;

            Plastic plastic;
            return mById.TryGetValue(id, out plastic) ? plastic : null;
        }

        /// <summary>Drops the cached database; the next GetDB() reads the file again.</summary>
        public void Destroy()
        {
            lock (sLock)
            {
                if (sDB == this)
                    sDB = null;
            }
        }

        private static Plastic ReadPlastic(XmlElement element)
        {
            string id = element.GetAttribute("Id");
            if (string.IsNullOrEmpty(id))
                throw new InvalidDataException(kFileName + ": a material has no Id.");

            Plastic plastic = new Plastic();
            plastic.Id = id;
            plastic.TradeName = ReadText(element, id, "TradeName");
            plastic.ResinIdCode = ReadEnum<ResinIdCode>(element, id, "ResinIdCode");
            plastic.ProcessingEnergy = ReadEnum<EnergyIndicator>(element, id, "ProcessingEnergy");
            plastic.Cost = ReadDouble(element, id, "Cost");
            plastic.CO2 = ReadDouble(element, id, "CO2");
            plastic.CreationEnergy = ReadDouble(element, id, "CreationEnergy");
            plastic.Water = ReadDouble(element, id, "Water");
            plastic.Recyclability = ReadDouble(element, id, "Recyclability");
            plastic.SolidDensity = ReadDouble(element, id, "SolidDensity");
            plastic.MeltDensity = ReadDouble(element, id, "MeltDensity");
            plastic.MouldTemp = ReadDouble(element, id, "MouldTemp");
            plastic.MouldMinTemp = ReadDouble(element, id, "MouldMinTemp");
            plastic.MouldMaxTemp = ReadDouble(element, id, "MouldMaxTemp");
            plastic.MeltTemp = ReadDouble(element, id, "MeltTemp");
            plastic.MeltMinTemp = ReadDouble(element, id, "MeltMinTemp");
            plastic.MeltMaxTemp = ReadDouble(element, id, "MeltMaxTemp");
            plastic.MeltTempAbsoluteMax = ReadDouble(element, id, "MeltTempAbsoluteMax");
            plastic.NoFlowTemp = ReadDouble(element, id, "NoFlowTemp");
            plastic.EjectionTemp = ReadDouble(element, id, "EjectionTemp");
            plastic.MaxShear = ReadDouble(element, id, "MaxShear");
            plastic.MaxStress = ReadDouble(element, id, "MaxStress");
            plastic.ThermalConductivity = ReadDouble(element, id, "ThermalConductivity");
            plastic.ThermalConductivityTemp = ReadDouble(element, id, "ThermalConductivityTemp");
            plastic.SpecificHeat = ReadDouble(element, id, "SpecificHeat");
            plastic.SpecificHeatTemp = ReadDouble(element, id, "SpecificHeatTemp");

            XmlElement wlf = element["ViscosityCrossWLF"];
            if (wlf == null)
                throw new InvalidDataException(kFileName + ": material '" + id + "' lacks ViscosityCrossWLF.");
            string[] coefficients = { "n", "TauStar", "D1", "D2", "D3", "A1", "A2" };
            for (int index = 0; index < Plastic.CrossWLFCount; index++)
                plastic.ViscosityCrossWLF[index] = ParseDouble(wlf.GetAttribute(coefficients[index]), id, "ViscosityCrossWLF " + coefficients[index]);

            if (plastic.EjectionTemp == plastic.MouldTemp)
                throw new InvalidDataException(kFileName + ": material '" + id + "' has EjectionTemp equal to MouldTemp.");

            return plastic;
        }

        private static string ReadText(XmlElement element, string id, string name)
        {
            XmlElement child = element[name];
            if (child == null || string.IsNullOrWhiteSpace(child.InnerText))
                throw new InvalidDataException(kFileName + ": material '" + id + "' lacks " + name + ".");
            return child.InnerText.Trim();
        }

        private static double ReadDouble(XmlElement element, string id, string name)
        {
            return ParseDouble(ReadText(element, id, name), id, name);
        }

        private static double ParseDouble(string text, string id, string name)
        {
            double value;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                throw new InvalidDataException(kFileName + ": material '" + id + "' has no valid number for " + name + ".");
            return value;
        }

        private static T ReadEnum<T>(XmlElement element, string id, string name) where T : struct
        {
            string text = ReadText(element, id, name);
            T value;
            if (!Enum.TryParse(text, false, out value) || !Enum.IsDefined(typeof(T), text))
                throw new InvalidDataException(kFileName + ": material '" + id + "' has an unknown " + name + " '" + text + "'.");
            return value;
        }
    }
}
