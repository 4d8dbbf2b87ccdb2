/*
 * Keeps the draft, thickness and knife-edge inspector thresholds in memory and persists them in an
 * XML file under application data. The constructor reads the file once, and each attribute that
 * parses overwrites its default. A setter marks the store modified only when the value actually
 * changes. Dispose(true) writes back only when the store is modified, so an object that is never
 * disposed loses its changes. Writing loads the document, or creates it, then updates or appends
 * one element per inspector and saves it. Numbers are read and written in en-US culture, so the
 * file reads the same whatever the user's locale is.
 */
using System;
using System.Xml;
using System.IO;
using System.Text;
using CLRTools;

namespace App.Analysis {
	/// <summary>
	/// Persists the moulding inspector thresholds in a per-user XML file.
	/// </summary>
	internal class XmlConfigStore : IDisposable {

		/// <summary>
		/// Set by any setter that changes a value, and checked by Dispose to decide whether to
		/// write.
		/// </summary>
		private bool modified = false;
		private bool disposed = false;
		
		private double lowDraftAngle = 0.5;
		private double variantLowerTolerance = 0.8;
		private double variantHighTolerance = 1.2;
		private double larglyVariantLowerTolerance = 0.5;
		private double larglyVariantHighTolerance = 1.5;
		private double knifeEdgeThickness = 0.001;

		/// <summary>
		/// A fixed culture means values are written and parsed with a dot as the decimal separator
		/// under any system locale.
		/// </summary>
		private System.Globalization.CultureInfo culture = new System.Globalization.CultureInfo ("en-US");

		/// <summary>
		/// ReadSettings and WriteSettings spell these same names as string literals, so renaming
		/// one here must be repeated there.
		/// </summary>
		private const string RootElement = "krypton"; // Root document element name
		private const string DraftInspectorElement = "draftInspector";
		private const string SinAttribute = "sin";
		private const string ThicknessInspectorElement = "thicknessInspector";
		private const string VariantLowAttribute = "vl";
		private const string VariantHighAttribute = "vh";
		private const string LarglyVariantLowAttribute = "lvl";
		private const string LarglyVariantHighAttribute = "lvh";
		private const string KnifeEdgeInspectorElement = "knifeedgeInspector";
		private const string KnifeEdgeThicknessAttribute = "kethk";

		public XmlConfigStore () {
			ReadSettings ();
		}

		/// <summary>
		/// The finalizer passes false, so finalization never writes settings, and only an explicit
		/// Dispose persists changes.
		/// </summary>
		~XmlConfigStore () {
			Dispose (false);
		}

		public void Dispose ()
		{
			Dispose (true);
			GC.SuppressFinalize (this);
		}

		protected virtual void Dispose (bool disposing)
		{
			// This guard makes repeated Dispose calls do nothing, so settings are written at most
			// once per instance.
			if (disposed) return;

			if (disposing && modified) {
				WriteSettings ();
			}

			disposed = true;
		}			

		public double LowDraftAngle
		{
			get {
				return lowDraftAngle;
			}
			set {
				// An equal value leaves modified untouched, so assigning the current value
				// triggers no write. The other setters follow the same pattern.
				if (lowDraftAngle == value) return;
				lowDraftAngle = value;
				this.modified = true;
			}
		}

		public double VariantLowerTolerance
		{
			get {
				return variantLowerTolerance;
			}
			set {
				if (variantLowerTolerance == value) return;
				variantLowerTolerance = value;
				this.modified = true;
			}
		}
		
		public double VariantHighTolerance
		{
			get {
				return variantHighTolerance;
			}
			set {
				if (variantHighTolerance == value) return;
				variantHighTolerance = value;
				this.modified = true;
			}
		}

		public double LarglyVariantLowerTolerance
		{
			get {
				return larglyVariantLowerTolerance;
			}
			set {
				if (larglyVariantLowerTolerance == value) return;
				larglyVariantLowerTolerance = value;
				this.modified = true;
			}
		}


		public double LarglyVariantHighTolerance
		{
			get {
				return larglyVariantHighTolerance;
			}
			set {
				if (larglyVariantHighTolerance == value) return;
				larglyVariantHighTolerance = value;
				this.modified = true;
			}
		}

		public double KnifeEdgeThickness
		{
			get { return knifeEdgeThickness; }
			set {
				if (knifeEdgeThickness == value) return;
				knifeEdgeThickness = value;
				this.modified = true;
			}
		}

		private string GetConfigFile () {
			return AssemblyUtils.GetAppDataConfigFile (this.GetType (), null);
		}

		/// <summary>
		/// With create set to true, this makes the directory and an empty zero-byte file if they
		/// are missing. That file is not valid XML until LoadDocument writes a root into it.
		/// </summary>
		private string GetConfigFile (bool create) {
			string path = this.GetConfigFile();
			
			if (!create) return path;

			if (File.Exists (path))
				return path;
			else {
				System.IO.Directory.CreateDirectory (System.IO.Path.GetDirectoryName (path));
				System.IO.File.Create (path).Close ();
				return path;
			}
		}

		/// <summary>
		/// Returns the parsed configuration, creating the file with an empty root element first if
		/// it is absent. Any failure is traced and yields null, which WriteSettings treats as
		/// nothing to write.
		/// </summary>
		private XmlDocument LoadDocument () {
			try {
				string path = GetConfigFile ();

				if(!File.Exists (path)) {
					// Creating the empty file first checks that the path can be written. If it
					// still does not exist, the exception thrown here is caught below and null is
					// returned.
					if (!File.Exists (GetConfigFile (true))) {
						System.Diagnostics.Trace.WriteLine ("Unable to configure settings.") ;
						throw new FileNotFoundException () ;
					}

					// Overwrites the empty file with an XML declaration and an empty root, so the
					// document has an element to append inspector elements to.
					XmlTextWriter xw = new XmlTextWriter (path, System.Text.Encoding.UTF8) ;
					xw.Formatting = System.Xml.Formatting.Indented ;
					xw.WriteStartDocument () ;
					xw.WriteStartElement ("krypton") ;
					xw.WriteEndElement () ;
					xw.WriteEndDocument () ;
					xw.Flush () ;
					xw.Close () ;
				}

				System.IO.StreamReader sr = new StreamReader (path) ;
				string xml = sr.ReadToEnd () ;
				sr.Close () ;

				XmlDocument doc = new XmlDocument () ;
				// A null resolver stops external resources referenced by the file from being
				// fetched during parsing.
				doc.XmlResolver = null ;
				doc.LoadXml (xml) ;
				return doc ;
				
			} catch (System.Exception e) {
				System.Diagnostics.Trace.WriteLine ("Error loading configurations: " + e.Message) ;
				return null ;
			}
		}

		/// <summary>
		/// A missing file leaves the field defaults in place. Every element anywhere in the
		/// document is examined, so a later element with the same name overrides an earlier one. An
		/// attribute that fails to parse keeps the previous value, and a read error partway through
		/// keeps the values already applied.
		/// </summary>
		private void ReadSettings () {
			string path = GetConfigFile();

			if (!File.Exists (path)) return ;

			XmlTextReader reader = null ;
			try {
				reader = new XmlTextReader (path) ;
				reader.XmlResolver = null ;
				reader.WhitespaceHandling = WhitespaceHandling.None ;
				while (reader.Read ()) {
					if (reader.NodeType != XmlNodeType.Element)
						continue ;

					if (reader.Name == "draftInspector") {
						// Walks the current element's attributes, and unknown attribute names are
						// ignored.
						while (reader.MoveToNextAttribute ()) {
							double value = 0.0 ;
							if (reader.Name == "sin" && TryParseDouble (reader.Value, out value)) {
								lowDraftAngle = value ;
							}
						}
					} else if (reader.Name == "thicknessInspector") {
						while (reader.MoveToNextAttribute ()) {
							double value = 0.0 ;
							if (reader.Name == "vl" && TryParseDouble (reader.Value, out value)) {
								variantLowerTolerance = value ;
							} else if (reader.Name == "vh" && TryParseDouble (reader.Value, out value)) {
								variantHighTolerance = value ;
							} else if (reader.Name == "lvl" && TryParseDouble (reader.Value, out value)) {
								larglyVariantLowerTolerance = value ;
							} else if (reader.Name == "lvh" && TryParseDouble (reader.Value, out value)) {
								larglyVariantHighTolerance = value ;
							}
						}
					} else if (reader.Name == "knifeedgeInspector") {
						while (reader.MoveToNextAttribute ()) {
							double value = 0.0 ;
							if (reader.Name == "kethk" && TryParseDouble (reader.Value, out value)) {
								knifeEdgeThickness = value ;
							}
						}
					}
				}
				return ;
			} catch (System.Exception e) {
				System.Diagnostics.Trace.WriteLine ("Error reading configurations: " + e.Message) ;
				return ;
			} finally {
				if (reader != null) 
					reader.Close () ;
			}
		}

		/// <summary>
		/// Each inspector element is looked up by tag name anywhere in the document. Only the first
		/// match is updated; if there is none, a new element carrying all its attributes is
		/// appended under the root.
		/// </summary>
		private void WriteSettings () {
			try {
				XmlDocument doc = this.LoadDocument () ;
				if (doc == null) return ;

				XmlNodeList nodes = doc.GetElementsByTagName ("draftInspector") ;
				if (nodes != null && nodes.Count > 0) {
					nodes[0].Attributes["sin"].Value = FormatDouble (lowDraftAngle) ;
				} else {
					XmlElement draftElement = doc.CreateElement ("draftInspector");

					XmlAttribute attribute = doc.CreateAttribute ("sin") ;
					attribute.Value = FormatDouble (lowDraftAngle) ;
					draftElement.Attributes.Append(attribute) ;

					doc.DocumentElement.AppendChild(draftElement) ;
				}

				nodes = doc.GetElementsByTagName ("thicknessInspector") ;
				if (nodes != null && nodes.Count > 0) {
					nodes[0].Attributes["vl"].Value = FormatDouble (variantLowerTolerance) ;
					nodes[0].Attributes["vh"].Value = FormatDouble (variantHighTolerance) ;
					nodes[0].Attributes["lvl"].Value = FormatDouble (larglyVariantLowerTolerance) ;
					nodes[0].Attributes["lvh"].Value = FormatDouble (larglyVariantHighTolerance) ;
				} else {
					XmlElement thicknessElement = doc.CreateElement ("thicknessInspector");

					XmlAttribute attribute = doc.CreateAttribute ("vl") ;
					attribute.Value = FormatDouble (variantLowerTolerance) ;
					thicknessElement.Attributes.Append(attribute) ;

					attribute = doc.CreateAttribute ("vh") ;
					attribute.Value = FormatDouble (variantHighTolerance) ;
					thicknessElement.Attributes.Append(attribute) ;

					attribute = doc.CreateAttribute ("lvl") ;
					attribute.Value = FormatDouble (larglyVariantLowerTolerance) ;
					thicknessElement.Attributes.Append(attribute) ;

					attribute = doc.CreateAttribute ("lvh") ;
					attribute.Value = FormatDouble (larglyVariantHighTolerance) ;
					thicknessElement.Attributes.Append(attribute) ;

					doc.DocumentElement.AppendChild(thicknessElement) ;
				}

				nodes = doc.GetElementsByTagName ("knifeedgeInspector");
				if (nodes != null && nodes.Count > 0) {
					nodes[0].Attributes["kethk"].Value = FormatDouble (knifeEdgeThickness) ;
				} else {
					XmlElement knifeEdgeElement = doc.CreateElement ("knifeedgeInspector");

					XmlAttribute attribute = doc.CreateAttribute ("kethk");
					attribute.Value = FormatDouble (knifeEdgeThickness) ;
					knifeEdgeElement.Attributes.Append(attribute) ;

					doc.DocumentElement.AppendChild(knifeEdgeElement) ;
				}

				// Saves to the same path LoadDocument read, and other content loaded from the file
				// is kept.
				doc.Save (GetConfigFile ()) ;
			} catch (System.Exception e) {
				System.Diagnostics.Trace.WriteLine ("Error writing configurations: " + e.Message) ;
			}
		}

		/// <summary>
		/// NumberStyles.Float accepts surrounding whitespace, a leading sign, a decimal point and
		/// an exponent, but not thousands separators.
		/// </summary>
		private bool TryParseDouble (string text, out double value) {
			return double.TryParse (text,
				System.Globalization.NumberStyles.Float, culture, out
				value);
		}

		/// <summary>
		/// Formats with the same culture that TryParseDouble reads with, so saved values parse back
		/// on the next start.
		/// </summary>
		private string FormatDouble (double value) {
			return value.ToString (culture);
		}
	} // End Of Class
}
