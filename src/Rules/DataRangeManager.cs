/*
 * Keeps, for each rule id, a table of numeric ranges that map to indicator values. It also keeps a
 * maximum pressure drop and five energy weights, and lets the user override all of these through
 * an XML file in the app data folder. GetManager hands out one shared instance, whose constructor
 * runs Init. Init builds the built-in tables once from each rule's factory, then overlays whatever
 * the file supplies. SetRanges writes tables back into the file, creating the file with an empty
 * root element if needed. RestoreDefaults deletes the file and rebuilds everything. Numbers are
 * always parsed and written with en-US formatting, so the file reads the same on any machine.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Globalization;
using System.Windows.Forms;
using System.Diagnostics;
using CLRTools;
using KryptonRes;
using App.Analysis;

namespace Krypton.Rules
{
  public class DataRangeManager
  {
    /// <summary>
    /// Element and attribute names of the config XML; "ait" is the name of the ruleAncillary child
    /// that carries the maximum pressure drop in its val attribute.
    /// </summary>
    private const string kKryptonRoot = "krypton";
    private const string kRangeNode = "range";
    private const string kMinAttr = "min";
    private const string kMaxAttr = "max";
    private const string kValAttr = "val";
    private const string kDefAttr = "def";
    private const string kDataRangesNode = "dataRanges";
    private const string kRuleIdAttr = "ruleId";
    private const string kRuleIdMaxPressureDrop = "ait";
    private const string kMaxPressureDrop = "maxPressureDrop";
    private const string kRuleAncillary = "ruleAncillary";
    private const string kProcessingWeight = "processingWeight";
    private const string kVeryLow = "veryLow";
    private const string kLow = "low";
    private const string kMedium = "medium";
    private const string kHigh = "high";
    private const string kVeryHigh = "veryHigh";

    /// <summary>
    /// Shared instance: created lazily by GetManager and cleared by Release, after which the next
    /// GetManager call builds and loads a fresh one.
    /// </summary>
    private static DataRangeManager sDataRangeManager;

    /// <summary>
    /// One entry per rule id, filled by Init; set to null by Release and by RestoreDefaults until
    /// Init runs again.
    /// </summary>
    private List<RuleEntry> mRules;
    /// <summary>
    /// A fixed culture makes the file format independent of the user's locale, so "2.5" always
    /// means two and a half.
    /// </summary>
    private IFormatProvider mNumFormat = new CultureInfo("en-US");

    // these are defaults, but they will be set to whatever the config file sets.
    private double mMaxPressureDrop = 100000000;
    /// <summary>
    /// These field initializers and the literals in RestoreDefaults must stay equal, or restoring
    /// defaults will give different values than a fresh start.
    /// </summary>
    private double mEnergyWeightVeryLow = 5d;
    private double mEnergyWeightLow = 10d;
    private double mEnergyWeightMedium = 15d;
    private double mEnergyWeightHigh = 20d;
    private double mEnergyWeightVeryHigh = 25d;

    /// <summary>
    /// Construction runs Init, so the config file is read as soon as the instance exists.
    /// </summary>
    protected DataRangeManager()
    {
      Init();
    }

    // gets the configuration file in the app data folder.
    private string GetConfigFile()
    {
      return AssemblyUtils.GetAppDataConfigFile(GetType());
    }

    // gets the configuration file in the app data folder.
    // if it doesn't exist and aCreateIfNotFound is true, creates it.
    private string GetConfigFile(bool aCreateIfNotFound)
    {
      // Passing false gives the same path as the parameterless overload, whether or not the file
      // exists.
      string file = AssemblyUtils.GetAppDataConfigFile(GetType());
      if (!aCreateIfNotFound)
      {
        return file;
      }

      if (File.Exists(file))
      {
        return file;
      }

      // CreateDirectory does nothing if the folder exists; the new zero-length file is closed at
      // once so a writer can open it next.
      Directory.CreateDirectory(Path.GetDirectoryName(file));
      File.Create(file).Close();
      return file;
    }

    public double MaxPressureDrop
    {
      get { return mMaxPressureDrop; }
    }

    public double EnergyWeightVeryLow
    {
      get { return mEnergyWeightVeryLow; }
    }

    public double EnergyWeightLow
    {
      get { return mEnergyWeightLow; }
    }

    public double EnergyWeightMedium
    {
      get { return mEnergyWeightMedium; }
    }

    public double EnergyWeightHigh
    {
      get { return mEnergyWeightHigh; }
    }

    public double EnergyWeightVeryHigh
    {
      get { return mEnergyWeightVeryHigh; }
    }

    /// <summary>
    /// First call constructs the instance and so reads the config file; later calls return that
    /// same instance.
    /// </summary>
    public static DataRangeManager GetManager()
    {
      if (sDataRangeManager == null)
      {
        sDataRangeManager = new DataRangeManager();
      }
      return sDataRangeManager;
    }

    /// <summary>
    /// The rule list is built only while it is null, so calling Init again keeps the current
    /// entries and just re-reads the file on top of them.
    /// </summary>
    public void Init()
    {
      if (mRules == null)
      {
        mRules = new List<RuleEntry>();

        mRules.Add(new RuleEntry(RuleIds.MouldBaseCost, MouldBaseCostRule.CreateMouldBaseRanges()));
        mRules.Add(new RuleEntry(RuleIds.CarbonFootprint, CarbonFootprintRule.CreateDataRanges()));
        mRules.Add(new RuleEntry(RuleIds.EmbodiedEnergy, EmbodiedEnergyRule.CreateEnergyRanges()));
        mRules.Add(new RuleEntry(RuleIds.Recyclability, RecyclabilityRule.CreateRecyclabilityRanges()));
        mRules.Add(new RuleEntry(RuleIds.Undercuts, UndercutsRule.CreateDefaultRanges()));
        mRules.Add(new RuleEntry(RuleIds.DraftAngle, DraftAngleRule.CreateDraftRanges()));
        mRules.Add(new RuleEntry(RuleIds.ProductionCost, ProductionCostRule.CreateCostRanges()));
        mRules.Add(new RuleEntry(RuleIds.EmbodiedWater, EmbodiedWaterRule.CreateWaterRanges()));

        mRules.Add(new RuleEntry(RuleIds.MaterialCost, MaterialCostRule.CreateMaterialRanges()));

        mRules.Add(new RuleEntry(RuleIds.WallThickness, WallThicknessRule.CreateDefaultRanges()));
        mRules.Add(new RuleEntry(RuleIds.Weldlines, WeldLineRule.CreateDefaultDataRanges()));
        mRules.Add(new RuleEntry(RuleIds.SinkMarks, SinkMarksRule.CreateDefaultRanges()));
        mRules.Add(new RuleEntry(RuleIds.ShortShot, ShortShotRule.CreateShortShotRanges()));
        mRules.Add(new RuleEntry(RuleIds.KnifeEdge, KnifeEdgeRule.CreateKnifeEdgeRanges()));
      }

      LoadRanges();
    }

    private void LoadRanges()
    {
      // LoadConfigDoc gives null when the file is missing or unreadable; each loader then returns
      // at once, leaving current values in place.
      XmlDocument doc = LoadConfigDoc();
      LoadDataRanges(doc);
      LoadMaxPressureDrop(doc);
      LoadProcessingWeights(doc);
    }

    /// <summary>
    /// Linear search where the first matching id wins; on success it returns the entry's own
    /// DataRanges object rather than a new one.
    /// </summary>
    internal bool TryGetRange(string aRuleId, out DataRanges rDataRanges)
    {
      foreach (RuleEntry item in mRules)
      {
        if (item.RuleId == aRuleId)
        {
          rDataRanges = item.Ranges;
          return true;
        }
      }
      rDataRanges = null;
      return false;
    }

    /// <summary>
    /// Builds a new dictionary on each call; its values are the entries' own DataRanges objects,
    /// and a later entry with a repeated id would overwrite an earlier one.
    /// </summary>
    public DataRangesDictionary GetAllRanges()
    {
      DataRangesDictionary result = new DataRangesDictionary();
      foreach (RuleEntry item in mRules)
      {
        result[item.RuleId] = item.Ranges;
      }

      return result;
    }

    /// <summary>
    /// Any child that isn't a range element, an XML comment for example, yields null, and
    /// LoadDataRanges then rejects the whole set.
    /// </summary>
    private DataRange GetDataRange(XmlNode aRange)
    {
      if (aRange.Name != kRangeNode)
      {
        return null;
      }

      double min = 0;
      double max = 0;
      uint val = 0;
      bool bMinTrue = false;
      bool bMaxTrue = false;
      bool bValTrue = false;

      foreach (XmlAttribute attribute in aRange.Attributes)
      {
        if (attribute.Name == kMinAttr)
        {
          bMinTrue = TryParse(attribute.Value, out min);
          continue;
        }
        if (attribute.Name == kMaxAttr)
        {
          bMaxTrue = TryParse(attribute.Value, out max);
          continue;
        }
        if (attribute.Name == kValAttr)
        {
          bValTrue = uint.TryParse(attribute.Value, out val);
          continue;
        }
      }

      // All three attributes must parse. For min="0" max="10.5" val="3" the result is a range 0 to
      // 10.5 with value 3. min="5" max="5" fails because min must be strictly below max, and
      // val="0" fails as well. A negative min passes only if IsCloseToZero accepts it.
      if (bMinTrue && bMaxTrue && bValTrue)
      {
        bool bMinCheck = min > 0 || min.IsCloseToZero();
        bool bMaxCheck = max > 0 || max.IsCloseToZero();
        bool bValCheck = val != 0;
        if (bMaxCheck && bMinCheck && bValCheck && min < max)
        {
          return new DataRange(min, max, val);
        }
        else
        {
          // invalid
          return null;
        }
      }

      // needs to have all attributes to be valid
      return null;
    }

    /// <summary>
    /// Unlike TryGetRange, this returns null for a null id instead of comparing it.
    /// </summary>
    private RuleEntry GetItem(string aRuleId)
    {
      if (aRuleId == null)
      {
        return null;
      }
      foreach (RuleEntry item in mRules)
      {
        if (aRuleId == item.RuleId)
        {
          return item;
        }
      }
      return null;
    }

    protected XmlDocument LoadConfigDoc()
    {
      if (!File.Exists(GetConfigFile()))
      {
        return null;
      }

      // The whole file is read as text and parsed; with XmlResolver set to null, no external DTDs
      // or entities are fetched. Malformed XML, an empty file or an IO error is traced, and the
      // method returns null.
      try
      {
        StreamReader reader = new StreamReader(GetConfigFile());
        string sXml = reader.ReadToEnd();
        reader.Close();

        XmlDocument result = new XmlDocument();
        result.XmlResolver = null;
        result.LoadXml(sXml);
        return result;
      }
      catch (Exception ex)
      {
        Trace.WriteLine(ex.Message);
        return null;
      }
    }

    protected XmlDocument LoadConfigDoc(bool aCreateIfNotFound)
    {
      // If the file exists but can't be parsed, asking to create it overwrites its content with a
      // document holding only the empty root element.
      XmlDocument doc = LoadConfigDoc();
      if (doc != null)
      {
        return doc;
      }

      if (!aCreateIfNotFound)
      {
        return doc;
      }

      XmlTextWriter writer = new XmlTextWriter(GetConfigFile(aCreateIfNotFound), Encoding.UTF8);
      writer.Formatting = Formatting.Indented;
      writer.WriteStartDocument();
      writer.WriteStartElement(kKryptonRoot);
      writer.WriteEndElement();
      writer.WriteEndDocument();
      writer.Flush();
      writer.Close();

      doc = LoadConfigDoc();
      return doc;
    }

    #region Load
    /// <summary>
    /// The caller's value is left unchanged when the node or its val attribute is missing, so
    /// whatever the caller passes in serves as the default.
    /// </summary>
    private bool Extract(XmlNode aNode, ref string out_val)
    {
      out_val = out_val;
      if (aNode == null || aNode.Attributes == null)
      {
        return false;
      }
      IEnumerator attrEnum = aNode.Attributes.GetEnumerator();
      while (attrEnum.MoveNext())
      {
        XmlAttribute attr = (XmlAttribute)attrEnum.Current;
        if (attr.Name == kValAttr)
        {
          out_val = attr.Value;
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Parses val with en-US formatting; if val is missing or unparsable, out_val keeps its
    /// previous value.
    /// </summary>
    private bool Extract(XmlNode aNode, ref double out_val)
    {
      out_val = out_val;
      string val = null;
      if (Extract(aNode, ref val))
      {
        double result;
        if (TryParse(val, out result))
        {
          out_val = result;
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Text that is negative, fractional or too large for uint fails to parse and leaves out_val
    /// unchanged.
    /// </summary>
    private bool Extract(XmlNode aNode, ref uint out_val)
    {
      out_val = out_val;
      string val = null;
      if (Extract(aNode, ref val))
      {
        uint result;
        if (uint.TryParse(val, out result))
        {
          out_val = result;
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Scans every ruleAncillary element in the document. The first child named "ait" ends the
    /// search even when its val is missing or bad, in which case the current value stays.
    /// </summary>
    private void LoadMaxPressureDrop(XmlDocument aDoc)
    {
      if (aDoc == null)
      {
        return;
      }

      // get the technical rule ancillary data (processing max pressure drop)
      XmlNodeList ruleAncillary = aDoc.GetElementsByTagName(kRuleAncillary);
      if (ruleAncillary == null)
      { // haven't created around these parts yet
        return;
      }

      foreach (XmlNode processingAncillary in ruleAncillary)
      {
        if (processingAncillary.ChildNodes == null)
        {
          continue;
        }
        foreach (XmlNode processingNode in processingAncillary.ChildNodes)
        {
          if (processingNode.Name == kRuleIdMaxPressureDrop)
          {
            Extract(processingNode, ref mMaxPressureDrop);
            return;
          }
        }
      }
    }

    /// <summary>
    /// Unlike the pressure drop, every processingWeight child of every ruleAncillary element is
    /// applied, so the last one in document order wins.
    /// </summary>
    private void LoadProcessingWeights(XmlDocument aDoc)
    {
      if (aDoc == null)
      {
        return;
      }

      // get the economic rule ancillary data (processing energy weights)
      XmlNodeList econAncillary = aDoc.GetElementsByTagName(kRuleAncillary);
      foreach (XmlNode processingAncillary in econAncillary)
      {
        foreach (XmlNode processingNode in processingAncillary.ChildNodes)
        {
          if (processingNode.Name == kProcessingWeight)
          {
            ExtractEnergyWeight(processingNode);
          }
        }
      }
    }

    /// <summary>
    /// A missing attribute makes the indexer return null, and .Value then throws; a bad number
    /// throws too. The catch hides both. Assignment is in order, so with veryLow="4" low="8"
    /// medium="x", VeryLow becomes 4 and Low becomes 8 while the other three keep their earlier
    /// values.
    /// </summary>
    private void ExtractEnergyWeight(XmlNode aProcWeightNode)
    {
      try
      {
        mEnergyWeightVeryLow = double.Parse(aProcWeightNode.Attributes[kVeryLow].Value, mNumFormat);
        mEnergyWeightLow = double.Parse(aProcWeightNode.Attributes[kLow].Value, mNumFormat);
        mEnergyWeightMedium = double.Parse(aProcWeightNode.Attributes[kMedium].Value, mNumFormat);
        mEnergyWeightHigh = double.Parse(aProcWeightNode.Attributes[kHigh].Value, mNumFormat);
        mEnergyWeightVeryHigh = double.Parse(aProcWeightNode.Attributes[kVeryHigh].Value, mNumFormat);
      }
      catch {}
    }

    /// <summary>
    /// Only dataRanges elements whose ruleId matches a known rule are used. A missing ruleId
    /// attribute throws, which the outer catch traces, ending the loop and skipping any save.
    /// </summary>
    private void LoadDataRanges(XmlDocument aDoc)
    {
      if (aDoc == null)
      {
        return;
      }

      try
      {
        XmlNodeList dataRangesNodes = aDoc.GetElementsByTagName(kDataRangesNode);
        if (dataRangesNodes == null)
        {
          return;
        }

        bool bResetFile = false;
        foreach (XmlNode dataRangesNode in dataRangesNodes)
        {
          string sRuleId = dataRangesNode.Attributes[kRuleIdAttr].Value;

          RuleEntry item = GetItem(sRuleId);
          if (item != null)
          {
            DataRanges dataRanges = new DataRanges();

            // LOAD DEFAULT
            uint uDef = 0;
            // A missing or unparsable def attribute becomes 20; the ?. turns a missing attribute
            // into a null string, which fails the parse.
            if (!uint.TryParse(dataRangesNode.Attributes[kDefAttr]?.Value, out uDef))
            {
              uDef = 20;
            }
            dataRanges.Default = uDef;

            // One bad child discards the whole set for this rule. An element with no children
            // passes as an empty set carrying only its default.
            foreach (XmlNode rangeNode in dataRangesNode.ChildNodes)
            {
              DataRange dataRange = GetDataRange(rangeNode);
              if (dataRange != null)
              {
                dataRanges.Add(dataRange);
              }
              else
              {
                // data isn't complete... fill in with defaults...
                dataRange = null; // nope, discard...
                dataRanges = null;
                break;
              }
            }

            if (dataRanges != null)
            {
              item.UpdateDataRanges(dataRanges);
            }
            else
            {
              // write the item to the file...
              SetRanges(aDoc, sRuleId, item.Ranges);
              bResetFile = true;
            }

            if (dataRanges != null)
            {
              // The entry keeps its own DataRanges instance and only copies from this one, so
              // clearing the local set after use leaves the stored ranges in place.
              dataRanges.Clear();
              dataRanges = null;
            }
          }
        }

        // The file is rewritten only when at least one rule was repaired, after the warning box
        // shows with the assembly's company name as its caption.
        if (bResetFile)
        {
          string sCompany = null;
          string sProduct = null;
          AssemblyUtils.GetCompanyAndProduct(GetType(), ref sCompany, ref sProduct);
          if (
            MessageBox.Show(KryptonRes.Properties.Resources.InvalidConfigFile, 
                            sCompany, 
                            MessageBoxButtons.OK, 
                            MessageBoxIcon.Warning) == DialogResult.OK)
          {
            aDoc.Save(GetConfigFile());
          }
        }
      }
      catch (Exception ex)
      {
        Trace.WriteLine(ex.Message);
      }
    }
    #endregion Load
    #region Save

    /// <summary>
    /// Loads or creates the document, replaces each rule's section and saves once. The in-memory
    /// entries are not changed here; they pick up the new values only when Init or RestoreDefaults
    /// reloads the file.
    /// </summary>
    public void SetRanges(DataRangesDictionary aRanges)
    {
      if (aRanges == null)
      {
        return;
      }

      XmlDocument doc = LoadConfigDoc(true);
      if (doc == null)
      {
        return;
      }
      for (int i = 0; i < aRanges.Count; ++i)
      {
        KeyValuePair<string, DataRanges> item = aRanges.ElementAt(i);
        SetRanges(doc, item.Key, item.Value);
      }

      // save file...
      doc.Save(GetConfigFile());
    }

    private XmlNode GetDataRangesNode(XmlDocument aDoc, string aRuleId)
    {
      if (aDoc == null || string.IsNullOrEmpty(aRuleId))
      {
        return null;
      }

      IEnumerator dataRangesNodes = aDoc.GetElementsByTagName(kDataRangesNode).GetEnumerator();
      while (dataRangesNodes.MoveNext())
      {
        XmlNode dataRangesNode = (XmlNode)dataRangesNodes.Current;
        // A dataRanges element without a ruleId attribute makes this comparison throw.
        if (dataRangesNode.Attributes[kRuleIdAttr].Value == aRuleId)
        {
          return dataRangesNode;
        }
      }

      // not found...
      // create One
      XmlElement dataRanges = aDoc.CreateElement(kDataRangesNode);
      XmlAttribute ruleIdAttr = aDoc.CreateAttribute(kRuleIdAttr);
      ruleIdAttr.Value = aRuleId;
      dataRanges.Attributes.Append(ruleIdAttr);
      aDoc.DocumentElement.AppendChild(dataRanges);
      return dataRanges;
    }

    private void SetRanges(XmlDocument aDoc, string aRuleId, DataRanges aRange)
    {
      XmlNode dataRangesNode = GetDataRangesNode(aDoc, aRuleId);

      // clean out existing (all children nodes if any)
      if (dataRangesNode.ChildNodes != null)
      {
        // Children are removed one at a time from the front until none are left, which empties the
        // list before the new ranges go in.
        while (dataRangesNode.ChildNodes.Count > 0)
        {
          // remove child
          dataRangesNode.RemoveChild(dataRangesNode.ChildNodes[0]);
        }
      }

      // insert DEFAULT

      XmlAttribute defAttr = aDoc.CreateAttribute(kDefAttr);
      defAttr.Value = aRange.Default.ToString();
      dataRangesNode.Attributes.Append(defAttr);

      SetDataRangeNodes(aDoc, dataRangesNode, aRange);
    }

    private void SetDataRangeNodes(XmlDocument aDoc, XmlNode aDataRangesNode, DataRanges aRange)
    {
      if (aDoc == null || aDataRangesNode == null || aRange == null)
      {
        return;
      }

      // Each range is written as a range element with min, max and val attributes in enumeration
      // order. Min and Max use en-US text, so Min 0.5 gives min="0.5", which GetDataRange reads
      // back.
      foreach (DataRange child in aRange)
      {
        XmlElement rangeElement = aDoc.CreateElement(kRangeNode);
        XmlAttribute minAttr = aDoc.CreateAttribute(kMinAttr);
        XmlAttribute maxAttr = aDoc.CreateAttribute(kMaxAttr);
        XmlAttribute valAttr = aDoc.CreateAttribute(kValAttr);
        minAttr.Value = ToString(child.Min);
        maxAttr.Value = ToString(child.Max);
        valAttr.Value = child.IndicatorVal.ToString();

        rangeElement.Attributes.Append(minAttr);
        rangeElement.Attributes.Append(maxAttr);
        rangeElement.Attributes.Append(valAttr);

        aDataRangesNode.AppendChild(rangeElement);
      }
    }

    /// <summary>
    /// Deletes the file, resets the scalars to their initial values and nulls the rule list so Init
    /// rebuilds it from the rule factories. With no file left, loading changes nothing. If the
    /// delete throws, nothing is reset and the method returns quietly.
    /// </summary>
    public void RestoreDefaults()
    {
      try
      {
        File.Delete(GetConfigFile());
        mRules = null;
        mMaxPressureDrop = 100000000;
        mEnergyWeightVeryLow = 5d;
        mEnergyWeightLow = 10d;
        mEnergyWeightMedium = 15d;
        mEnergyWeightHigh = 20d;
        mEnergyWeightVeryHigh = 25d;
        Init();
      }
      catch
      {
        return;
      }
    }

    #endregion Save

    public bool TryParse(string sVal, out double fVal)
    {
      // NumberStyles.Float accepts surrounding white space, a sign, a decimal point and an
      // exponent but not thousands separators. So "1e3" gives 1000, while "1,000" fails.
      return double.TryParse(sVal, NumberStyles.Float, mNumFormat, out fVal);
    }

    public string ToString(double fVal)
    {
      // Formats with the en-US culture, so the decimal separator is always a point.
      return fVal.ToString(mNumFormat);
    }

    // Return memory to the system.
    public void Release()
    {
      // The ranges handed out earlier by TryGetRange or GetAllRanges are the same objects cleared
      // here.
      mNumFormat = null;

      if (mRules != null)
      {
        foreach (RuleEntry item in mRules)
        {
          item.Release();
        }
        mRules.Clear();
        mRules = null;
      }

      sDataRangeManager = null;
    }

    #region RuleEntry

    /// <summary>
    /// Pairs a rule id with a DataRanges object that the entry creates itself on the first non-null
    /// update and later updates in place. Because of this, references handed out earlier stay the
    /// same object across reloads.
    /// </summary>
    private class RuleEntry
    {
      private string mRuleId;
      private DataRanges mDataRanges;

      public RuleEntry(string aRuleId, DataRanges aDataRanges)
      {
        mRuleId = aRuleId;
        this.UpdateDataRanges(aDataRanges);
      }

      public void Release()
      {
        if (mDataRanges != null)
        {
          mDataRanges.Clear();
          mDataRanges = null;
        }
      }

      public string RuleId
      {
        get { return mRuleId; }
        set { mRuleId = value; }
      }

      public DataRanges Ranges
      {
        get { return mDataRanges; }
      }

      /// <summary>
      /// A null argument is ignored, so an entry whose factory gave null keeps null Ranges until a
      /// file load supplies a set.
      /// </summary>
      public void UpdateDataRanges(DataRanges aDataRanges)
      {
        if (aDataRanges == null)
        {
          // nothing to update
          return;
        }

        if (mDataRanges == null)
        {
          mDataRanges = new DataRanges();
        }
        mDataRanges.UpdateFrom(aDataRanges);
      }
    }

    #endregion RuleEntry
  }
}
