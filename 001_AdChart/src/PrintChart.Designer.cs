namespace AdChart
{
    partial class PrintChart
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PrintChart));
            this.oPreview = new System.Windows.Forms.PrintPreviewControl();
            this.oClose = new System.Windows.Forms.Button();
            this.oImages = new System.Windows.Forms.ImageList(this.components);
            this.oDocument = new System.Drawing.Printing.PrintDocument();
            this.SuspendLayout();
            // 
            // oPreview
            // 
            this.oPreview.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.oPreview.Document = this.oDocument;
            this.oPreview.Location = new System.Drawing.Point(13, 13);
            this.oPreview.Name = "oPreview";
            this.oPreview.Size = new System.Drawing.Size(408, 340);
            this.oPreview.TabIndex = 0;
            this.oPreview.Click += new System.EventHandler(this.oPreview_Click);
            // 
            // oClose
            // 
            this.oClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.oClose.ImageIndex = 0;
            this.oClose.ImageList = this.oImages;
            this.oClose.Location = new System.Drawing.Point(13, 359);
            this.oClose.Name = "oClose";
            this.oClose.Size = new System.Drawing.Size(75, 23);
            this.oClose.TabIndex = 1;
            this.oClose.Text = "Zamknij";
            this.oClose.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.oClose.UseVisualStyleBackColor = true;
            this.oClose.Click += new System.EventHandler(this.oClose_Click);
            // 
            // oImages
            // 
            this.oImages.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("oImages.ImageStream")));
            this.oImages.TransparentColor = System.Drawing.Color.Transparent;
            this.oImages.Images.SetKeyName(0, "FileOk2.png");
            // 
            // oDocument
            // 
            this.oDocument.PrintPage += new System.Drawing.Printing.PrintPageEventHandler(this.oDocument_PrintPage);
            // 
            // PrintChart
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(433, 394);
            this.Controls.Add(this.oClose);
            this.Controls.Add(this.oPreview);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "PrintChart";
            this.Text = "Podgląd wydruku";
            this.Load += new System.EventHandler(this.PrintChart_Load);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.PrintPreviewControl oPreview;
        private System.Windows.Forms.Button oClose;
        private System.Windows.Forms.ImageList oImages;
        private System.Drawing.Printing.PrintDocument oDocument;
    }
}
