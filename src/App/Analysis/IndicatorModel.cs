namespace App.Analysis {
using System;
using KryptonUI;
internal class IndicatorModel : IIndicatorData {
	public IndicatorModel(IChangeableDocument document) {
		Data = document;
	}
	public Material.MaterialSelector MaterialSelector {
		get {
			if (!(Data is AnalysisDocument)) {
				return null;
			}
			return (Data as AnalysisDocument).MaterialSelector;
		}
	}
	public uint Manufacturability {
		get {
			return manufacturability;
		}
		set {
			manufacturability = value;
		}
	}
	public uint Cost {
		get {
			return cost;
		}
		set {
			cost = value;
		}
	}
	public uint Sustainability {
		get {
			return sustainability;
		}
		set {
			sustainability = value;
		}
	}
	public Krypton.Rules.RuleCollection Rules {
		get {
			return rules;
		}
		set {
			rules = value;
		}
	}
	public String DocumentName {
		get {
			return documentName;
		}
		set {
			documentName = value;
		}
	}
	/// <summary>
/// Flag to indicate there is an outstanding analysis
/// and it ought to be rerun before presenting results.
/// </summary>
	public bool RefreshRequired {
		get {
			return refreshRequired;
		}
		set {
			refreshRequired = value;
		}
	}
	public bool Running {
		get {
			return running;
		}
		set {
			if (value) {
				RefreshRequired = false;
				UnsupportedDataReason = default(Krypton.UnsupportedDataReason);
			}
			running = value;
		}
	}
	public Krypton.UnsupportedDataReason UnsupportedDataReason {
		get {
			return unsupportedDataReason;
		}
		set {
			unsupportedDataReason = value;
		}
	}
	/// <summary>
/// Determines whether rendering or measurement (including analysis results) is
/// being prepared and may not yet be ready.
/// </summary>
/// <returns>True if there is analysis being prepared, false otherwise.</returns>
	public bool HasAnalysisPending {
		get {
			return DocumentAnalyzer.Instance.Contains(Data as IChangeableDocument);
		}
	}
	public Object Data {
		get {
			return data;
		}
		set {
			data = value;
		}
	}
	private bool running;
	private Krypton.UnsupportedDataReason unsupportedDataReason;
	private uint manufacturability;
	private uint cost;
	private uint sustainability;
	private Krypton.Rules.RuleCollection rules;
	private String documentName;
	private bool refreshRequired = true;
	private Object data;
}
}
