/*
 * Lets a consumer receive the analysis input mesh model through a write-only property.
 */
using Geometry;

namespace App.Analysis
{
	interface IMeshSourcesConsumer
	{
		MeshModel AnalysisInput { set; }
	}
}
