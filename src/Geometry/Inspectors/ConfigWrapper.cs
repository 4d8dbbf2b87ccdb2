/*
 * Gives the moulding inspector's settings a second set of names: each property reads and writes
 * the matching static member of App.Analysis.MouldingInspector and stores nothing itself, so a
 * change made here is seen by the inspector at once.
 */
namespace Geometry.Inspectors {
	public static class ConfigWrapper {
		public static double LowDraftAngle {
			get { return App.Analysis.MouldingInspector.DraftAngle; }
			set { App.Analysis.MouldingInspector.DraftAngle = value; }
		}
		/// <summary>
		/// The two Largly tolerances map to the far-too-thin and far-too-thick ratios, and the
		/// plain Variant ones map to too-thin and too-thick.
		/// </summary>
		public static double LarglyVariantLowerTolerance {
			get { return App.Analysis.MouldingInspector.FarTooThinRatio; }
			set { App.Analysis.MouldingInspector.FarTooThinRatio = value; }
		}
		public static double VariantLowerTolerance {
			get { return App.Analysis.MouldingInspector.TooThinRatio; }
			set { App.Analysis.MouldingInspector.TooThinRatio = value; }
		}
		public static double VariantHighTolerance {
			get { return App.Analysis.MouldingInspector.TooThickRatio; }
			set { App.Analysis.MouldingInspector.TooThickRatio = value; }
		}
		public static double LarglyVariantHighTolerance {
			get { return App.Analysis.MouldingInspector.FarTooThickRatio; }
			set { App.Analysis.MouldingInspector.FarTooThickRatio = value; }
		}
		public static double KnifeEdgeThickness {
			get { return App.Analysis.MouldingInspector.KnifeEdgeDistance; }
			set { App.Analysis.MouldingInspector.KnifeEdgeDistance = value; }
		}

		/// <summary>
		/// Resetting is left wholly to the inspector.
		/// </summary>
		public static void Reset() {
			App.Analysis.MouldingInspector.ResetSettings();
		}
	}
}
