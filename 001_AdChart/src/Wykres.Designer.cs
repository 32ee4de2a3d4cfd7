namespace AdChart
{
	partial class Wykres
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.DataVisualization.Charting.Chart oChart;
		private System.Windows.Forms.Button oClose;
		private System.Windows.Forms.Button oPdf;
		private System.Windows.Forms.ImageList oImages;
		private System.Windows.Forms.Label oInfo;
		private System.Windows.Forms.Button oZoomIn;
		private System.Windows.Forms.Button oZoomOut;
		private System.Windows.Forms.Button oPrint;
		private System.Windows.Forms.PrintDialog oPrintDialog;
		private System.Drawing.Printing.PrintDocument oPrintDocument;
		private System.Windows.Forms.PrintPreviewDialog oPreview;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea2 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
			System.Windows.Forms.DataVisualization.Charting.Legend legend2 = new System.Windows.Forms.DataVisualization.Charting.Legend();
			System.Windows.Forms.DataVisualization.Charting.Series series2 = new System.Windows.Forms.DataVisualization.Charting.Series();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Wykres));
			this.oChart = new System.Windows.Forms.DataVisualization.Charting.Chart();
			this.oClose = new System.Windows.Forms.Button();
			this.oImages = new System.Windows.Forms.ImageList(this.components);
			this.oPdf = new System.Windows.Forms.Button();
			this.oInfo = new System.Windows.Forms.Label();
			this.oZoomIn = new System.Windows.Forms.Button();
			this.oZoomOut = new System.Windows.Forms.Button();
			this.oPrint = new System.Windows.Forms.Button();
			this.oPrintDialog = new System.Windows.Forms.PrintDialog();
			this.oPrintDocument = new System.Drawing.Printing.PrintDocument();
			this.oPreview = new System.Windows.Forms.PrintPreviewDialog();
			((System.ComponentModel.ISupportInitialize)(this.oChart)).BeginInit();
			this.SuspendLayout();
			// 
			// oChart
			// 
			this.oChart.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
						| System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			chartArea2.Name = "ChartArea1";
			this.oChart.ChartAreas.Add(chartArea2);
			legend2.Name = "Legend1";
			this.oChart.Legends.Add(legend2);
			this.oChart.Location = new System.Drawing.Point(12, 12);
			this.oChart.Name = "oChart";
			series2.ChartArea = "ChartArea1";
			series2.Legend = "Legend1";
			series2.Name = "Series1";
			this.oChart.Series.Add(series2);
			this.oChart.Size = new System.Drawing.Size(482, 334);
			this.oChart.TabIndex = 0;
			this.oChart.Text = "chart1";
			// 
			// oClose
			// 
			this.oClose.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.oClose.ImageIndex = 0;
			this.oClose.ImageList = this.oImages;
			this.oClose.Location = new System.Drawing.Point(12, 357);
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
			this.oImages.Images.SetKeyName(1, "view_next.png");
			this.oImages.Images.SetKeyName(2, "view_previous.png");
			this.oImages.Images.SetKeyName(3, "Prinnting.png");
			// 
			// oPdf
			// 
			this.oPdf.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.oPdf.Location = new System.Drawing.Point(338, 357);
			this.oPdf.Name = "oPdf";
			this.oPdf.Size = new System.Drawing.Size(75, 23);
			this.oPdf.TabIndex = 2;
			this.oPdf.Text = "test PDF";
			this.oPdf.UseVisualStyleBackColor = true;
			this.oPdf.Click += new System.EventHandler(this.oPdf_Click);
			// 
			// oInfo
			// 
			this.oInfo.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.oInfo.AutoSize = true;
			this.oInfo.Location = new System.Drawing.Point(165, 362);
			this.oInfo.Name = "oInfo";
			this.oInfo.Size = new System.Drawing.Size(25, 13);
			this.oInfo.TabIndex = 3;
			this.oInfo.Text = "Info";
			// 
			// oZoomIn
			// 
			this.oZoomIn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.oZoomIn.ImageIndex = 1;
			this.oZoomIn.ImageList = this.oImages;
			this.oZoomIn.Location = new System.Drawing.Point(94, 357);
			this.oZoomIn.Name = "oZoomIn";
			this.oZoomIn.Size = new System.Drawing.Size(27, 23);
			this.oZoomIn.TabIndex = 4;
			this.oZoomIn.UseVisualStyleBackColor = true;
			this.oZoomIn.Click += new System.EventHandler(this.oZoomIn_Click);
			// 
			// oZoomOut
			// 
			this.oZoomOut.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.oZoomOut.ImageIndex = 2;
			this.oZoomOut.ImageList = this.oImages;
			this.oZoomOut.Location = new System.Drawing.Point(127, 357);
			this.oZoomOut.Name = "oZoomOut";
			this.oZoomOut.Size = new System.Drawing.Size(32, 23);
			this.oZoomOut.TabIndex = 5;
			this.oZoomOut.UseVisualStyleBackColor = true;
			this.oZoomOut.Click += new System.EventHandler(this.oZoomOut_Click);
			// 
			// oPrint
			// 
			this.oPrint.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.oPrint.ImageIndex = 3;
			this.oPrint.ImageList = this.oImages;
			this.oPrint.Location = new System.Drawing.Point(419, 357);
			this.oPrint.Name = "oPrint";
			this.oPrint.Size = new System.Drawing.Size(75, 23);
			this.oPrint.TabIndex = 6;
			this.oPrint.Text = "Drukuj";
			this.oPrint.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
			this.oPrint.UseVisualStyleBackColor = true;
			this.oPrint.Click += new System.EventHandler(this.oPrint_Click);
			// 
			// oPrintDialog
			// 
			this.oPrintDialog.Document = this.oPrintDocument;
			this.oPrintDialog.UseEXDialog = true;
			// 
			// oPrintDocument
			// 
			this.oPrintDocument.PrintPage += new System.Drawing.Printing.PrintPageEventHandler(this.oPrintDocument_PrintPage);
			// 
			// oPreview
			// 
			this.oPreview.AutoScrollMargin = new System.Drawing.Size(0, 0);
			this.oPreview.AutoScrollMinSize = new System.Drawing.Size(0, 0);
			this.oPreview.ClientSize = new System.Drawing.Size(400, 300);
			this.oPreview.Document = this.oPrintDocument;
			this.oPreview.Enabled = true;
			this.oPreview.Icon = ((System.Drawing.Icon)(resources.GetObject("oPreview.Icon")));
			this.oPreview.Name = "oPreview";
			this.oPreview.ShowIcon = false;
			this.oPreview.Visible = false;
			// 
			// Wykres
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(506, 392);
			this.Controls.Add(this.oPrint);
			this.Controls.Add(this.oZoomOut);
			this.Controls.Add(this.oZoomIn);
			this.Controls.Add(this.oInfo);
			this.Controls.Add(this.oPdf);
			this.Controls.Add(this.oClose);
			this.Controls.Add(this.oChart);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "Wykres";
			this.Text = "Wykres";
			((System.ComponentModel.ISupportInitialize)(this.oChart)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
