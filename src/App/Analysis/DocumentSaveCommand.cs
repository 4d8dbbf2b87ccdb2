/*
 * Saves a document's model to a file when a save post-event arrives. IsEnabled allows this only
 * when the model has at least one facet triangle, and the Changed delegate, which starts out as
 * OnPostEvent, performs the save. OnPostEvent takes the file name from a dialog for Save As or for
 * a Save with no file name yet, writes the model with PropertyFileWriter, and reports the final
 * event and file name back to the sender.
 */
using System;
using CLRTools;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace App.Analysis
{
    class DocumentSaveCommand : IProductInfo
    {
        // Events
        private System.EventHandler changedHandler;
        private readonly IChangeableDocument document = null;
        // Constructors
        public DocumentSaveCommand(IChangeableDocument document)
        {
            changedHandler = new EventHandler(OnPostEvent);
            this.document = document;
        }

        // Property
        public System.Uri HelpUrl
        {
            get
            {
                return null;
            }
        }
        public string Title
        {
            get
            {
                return null;
            }
        }
        public bool IsVisible
        {
            get
            {
                return true;
            }
        }
        public bool IsEnabled
        {
            get
            {
                // Enabled only with a document, a model and a facet list holding at least one
                // triangle.
                if (null == document)
                {
                    return false;
                }
                Krypton.IModel model = document.Model;
                if (null == model)
                {
                    return false;
                }
                if (null == model.FacetRep || null == model.FacetRep.Triangles || 0 >= model.FacetRep.Triangles.Count)
                {
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// Hands out the handler itself; invoking it runs OnPostEvent plus any handlers added
        /// through ChangedEvent.
        /// </summary>
        public System.EventHandler Changed
        {
            get
            {
                return changedHandler;
            }
        }

        // Event
        private event System.EventHandler ChangedEvent
        {
			// Same compare-and-swap loop as other events: store the combined delegate only if the
			// field is unchanged, otherwise retry.
			add
			{
				System.EventHandler current = changedHandler;
				System.EventHandler previous;
				do
				{
					previous = current;
					System.EventHandler combined = (System.EventHandler)System.Delegate.Combine(previous, value);
					current = System.Threading.Interlocked.CompareExchange(ref changedHandler, combined, previous);
				}
				while (current != previous);
			}
			remove
			{
				System.EventHandler current = changedHandler;
				System.EventHandler previous;
				do
				{
					previous = current;
					System.EventHandler removed = (System.EventHandler)System.Delegate.Remove(previous, value);
					current = System.Threading.Interlocked.CompareExchange(ref changedHandler, removed, previous);
				}
				while (current != previous);
			}
        }

        private void OnPostEvent(object sender, System.EventArgs e)
        {
            try
            {
                string fileName;
                // The arguments must be EventArgs<PostEventName>; any other type makes the as-cast
                // null, and the resulting exception lands in the catch below.
                var eventName = (e as EventArgs<Krypton.PostEventName>).Value;
                if (Krypton.PostEventName.SaveAs == eventName || (Krypton.PostEventName.Save == eventName && string.IsNullOrEmpty(document.CTMFileName)))
                {
                    using SaveFileDialog saveFileDialog = new SaveFileDialog();
                    saveFileDialog.Filter = KryptonRes.Properties.Resources.CTMFileType;
                    // Cancelling the dialog writes nothing and reports nothing.
                    if (DialogResult.OK != saveFileDialog.ShowDialog())
                    {
                        return;
                    }
                    fileName = saveFileDialog.FileName;
                    // Reported as SaveAs from here on, because a new file name was chosen.
                    eventName = Krypton.PostEventName.SaveAs;
                }
                else
                {
                    fileName = document.CTMFileName;
                }
                PropertyFileWriter writer = new PropertyFileWriter(new ModelDescription(document.Model, document.DocumentName), fileName);
                writer.Save(false);
                // Only a sender implementing IPostEventExecuter learns the event and the file name
                // actually used.
                if (sender is Krypton.IPostEventExecuter postEventExecuter)
                {
                    postEventExecuter.ExecutePostEvent(eventName, fileName);
                }
            }
            catch(Exception ex)
            {
                // Failures are traced and, when the sender is a Krypton view, shown to the user as
                // an error message box.
                System.Diagnostics.Trace.WriteLine("CTM._file_handler raised exception:- " + ex.Message);
                (sender as KryptonUI.IKryptonUI)?.ShowMessageBox(ex.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
