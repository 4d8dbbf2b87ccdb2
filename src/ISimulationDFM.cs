/*
 * Declares a service that is configured and released, and that wraps host documents as IKryptonDoc
 * instances, optionally per data provider. It also exposes settings, an automatic-analysis switch
 * and a native handle.
 */
using System;
using CLRTools;
using Geometry;
using Krypton;
using KryptonUI;

namespace Krypton
{
	public interface ISimulationDFM
	{
		void Configure();
		void Release();
		IKryptonDoc Manage(object aDoc, IDataProvider aDataProvider);
		bool IsManaged(object aDoc);
		void UnManage(IKryptonDoc aDoc);
		void UnManage(IKryptonDoc aDoc, IDataProvider aDataProvider);
		IKryptonDoc GetManagedDoc(object aDoc);
		IKryptonDoc GetManagedDoc(object aDoc, IDataProvider aDataProvider);

		bool SupportAutomaticAnalysis
		{
			set;
		}

		ISettings Settings
		{
			get;
		}

    IntPtr WebServicesLoaderHandle
		{
			get;
		}
	}
}
