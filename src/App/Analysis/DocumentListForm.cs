namespace App.Analysis
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;
    using Krypton;
    internal class DocumentListForm : Form
    {
        private IContainer components;
        private Label label1;
        private ListView imagesList;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader3;
        private ColumnHeader columnHeader4;
        private ColumnHeader columnHeader5;
        private DocumentListForm()
        {
            this.InitializeComponent();
            IDocumentCollection documents = DocumentAnalyzer.Instance;
            documents.Added += OnDocumentsChanged;
            documents.Removed += OnDocumentsChanged;
            documents.Started += OnDocumentsChanged;
        }

        public static void InitializeStatics()
        {
#if DEBUG
            new DocumentListForm().Show();
#endif
        }

        private void OnDocumentsChanged(DocumentChange change)
        {
            this.RefreshDocumentList();
        }

        public void RefreshDocumentList()
        {            
            this.imagesList.Items.Clear();

            DocumentChange[] documents = DocumentAnalyzer.Instance.Documents;

            if (documents == null || documents.Length == 0)
            {
                return;
            }

            for (int i = 0; i < documents.Length; i++)
            {
                DocumentChange data = documents[i];
                this.imagesList.Items.Add(new ListViewItem(new string[]{
                    data.Document.DocumentName,
                    data.ChangeType.ToString(),
                    data.Timestamp.ToString(),
                    (data.IsHandled)? "+"+data.StartedAt.ToString() : " - ",
                    data.Sequence.ToString() }));               
            }
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                IDocumentCollection documents = DocumentAnalyzer.Instance;
                documents.Added -= OnDocumentsChanged;
                documents.Removed -= OnDocumentsChanged;
                documents.Started -= OnDocumentsChanged;

                if (this.components != null)
                {
                    this.components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.imagesList = new ListView();
            this.columnHeader1 = new ColumnHeader();
            this.columnHeader2 = new ColumnHeader();
            this.columnHeader3 = new ColumnHeader();
            this.columnHeader4 = new ColumnHeader();
            this.columnHeader5 = new ColumnHeader();
            base.SuspendLayout();
            this.label1.AutoSize = true;
            this.label1.Font = new Font("Verdana", 12f, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label1.ForeColor = Color.Red;
            this.label1.Location = new Point(13, 13);
            this.label1.Name = "label1";
            this.label1.Size = new Size(324, 19);
            this.label1.TabIndex = 0;
            this.label1.Text = "TflowImage Memory (for debug version only)";
            this.imagesList.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            this.imagesList.Columns.AddRange(new ColumnHeader[]
            {
                this.columnHeader1,
                this.columnHeader2,
                this.columnHeader3,
                this.columnHeader4,
                this.columnHeader5
            });
            this.imagesList.Location = new Point(13, 36);
            this.imagesList.Name = "imagesList";
            this.imagesList.Size = new Size(620, 214);
            this.imagesList.TabIndex = 1;
            this.imagesList.UseCompatibleStateImageBehavior = false;
            this.imagesList.View = View.Details;
            this.columnHeader1.DisplayIndex = 1;
            this.columnHeader1.Text = "NAME";
            this.columnHeader1.Width = 250;
            this.columnHeader2.DisplayIndex = 2;
            this.columnHeader2.Text = "ROWS";
            this.columnHeader2.Width = 100;
            this.columnHeader3.DisplayIndex = 3;
            this.columnHeader3.Text = "COLLUMNS";
            this.columnHeader3.Width = 100;
            this.columnHeader4.DisplayIndex = 4;
            this.columnHeader4.Text = "MIN. SIZE";
            this.columnHeader4.Width = 100;
            this.columnHeader5.DisplayIndex = 0;
            this.columnHeader5.Text = "DEPTH";
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(645, 262);
            base.Controls.Add(this.imagesList);
            base.Controls.Add(this.label1);
            base.Name = "TflowImageDebugWindow";
            this.Text = "TflowImage Memory Guide";
            base.TopMost = true;
            base.ResumeLayout(false);
            base.PerformLayout();
        }
    }
}
