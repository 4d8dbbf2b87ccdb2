using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using CLRTools;

namespace Krypton.Rules
{
	/// <summary>
	/// Keeps the rules' user configuration: whether each rule runs and its weight.
	/// They are read from the per-user config file (root "krypton", shared with the data ranges
	/// and the inspector thresholds), one element per rule:
	/// &lt;rule ruleId="WallThickness" enabled="true" weight="1"/&gt;
	/// </summary>
	public class Manager : IEnumerable<IRuleBase>
	{
		public delegate void IOProblemHandler(object sender, string message);

		private const string kRuleNode = "rule";
		private const string kRuleIdAttr = "ruleId";
		private const string kEnabledAttr = "enabled";
		private const string kWeightAttr = "weight";

		private readonly RuleCollection mRules;

		public Manager(RuleCollection aRules)
		{
			mRules = aRules;
		}

		public event IOProblemHandler LoadProblem;
		public event IOProblemHandler SaveProblem;

		public RuleCollection Rules
		{
			get { return mRules; }
		}

		/// <summary>
		/// Applies the enabled flag and the weight the config file holds for each rule.
		/// A missing file leaves the rules as they are; a file that cannot be read,
		/// or a value that does not fit, is reported through LoadProblem.
		/// </summary>
		public void LoadConfig()
		{
			string file = AssemblyUtils.GetAppDataConfigFile(GetType());
			if (!File.Exists(file))
				return;

			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			try
			{
				using (StreamReader reader = new StreamReader(file))
				{
					doc.LoadXml(reader.ReadToEnd());
				}
			}
			catch (Exception ex)
			{
				OnLoadProblem(file + ": " + ex.Message);
				return;
			}

			foreach (XmlNode node in doc.GetElementsByTagName(kRuleNode))
			{
				XmlAttribute id = node.Attributes[kRuleIdAttr];
				IRuleBase rule = id == null ? null : mRules.GetRule(id.Value);
				if (rule == null)
					continue;

				try
				{
					XmlAttribute enabled = node.Attributes[kEnabledAttr];
					if (enabled != null)
						rule.ShouldRun = bool.Parse(enabled.Value);

					XmlAttribute weight = node.Attributes[kWeightAttr];
					if (weight != null)
						rule.Weight = double.Parse(weight.Value, NumberStyles.Float, CultureInfo.InvariantCulture);
				}
				catch (Exception ex)
				{
					OnLoadProblem(file + ": " + rule.Id + ": " + ex.Message);
				}
			}
		}

		public IEnumerator<IRuleBase> GetEnumerator()
		{
			return mRules.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		protected virtual void OnLoadProblem(string aMessage)
		{
			if (LoadProblem != null)
				LoadProblem(this, aMessage);
		}
	}
}
