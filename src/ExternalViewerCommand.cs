/*
 * Opens the current document in an external viewer. The document's model and name are exported
 * through ReportExporter, then a process is started with the viewer path and the export file name
 * as arguments. Any failure is traced, and it is shown in an error box when the sender is a
 * Krypton UI.
 */
using System;
using System.Diagnostics;

using Krypton;

internal sealed partial class ExternalViewerCommand : CommandBase
{
    #region Member functions
    private void OnOpenInViewer(object sender, EventArgs e)
    {
        try
        {
            DocumentSource theSource = new DocumentSource(((IKryptonDoc)m_document).Model, ((IKryptonDoc)m_document).DocumentName);
            ReportExporter theExporter = new ReportExporter(theSource);
            theExporter.Export();

            using Process theViewer = new Process();
            theViewer.StartInfo = new ProcessStartInfo(StringDecoder.Decode(-32384366) + m_viewerPath + StringDecoder.Decode(-32384366),
                StringDecoder.Decode(-32384358) + theExporter.GetOutputFilename() + StringDecoder.Decode(-32384366));
            // Start does not wait for the viewer, and disposing the Process object at the end of
            // the try block leaves the viewer running.
            theViewer.Start();
        }
        catch (Exception ex)
        {
            Trace.WriteLine(StringDecoder.Decode(-32384345) + ex.Message);
            (sender as KryptonUI.IKryptonUI)?.ShowMessageBox(ex.Message, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
        }
    }
    #endregion
}
