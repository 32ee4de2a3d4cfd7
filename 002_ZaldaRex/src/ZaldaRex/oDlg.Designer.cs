namespace ZaldaRex
{
    partial class oDlg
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(oDlg));
            this.oClose = new System.Windows.Forms.Button();
            this.oImages = new System.Windows.Forms.ImageList(this.components);
            this.oSend = new System.Windows.Forms.Button();
            this.oList = new System.Windows.Forms.ListBox();
            this.SuspendLayout();
            // 
            // oClose
            // 
            this.oClose.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.oClose.ImageIndex = 1;
            this.oClose.ImageList = this.oImages;
            this.oClose.Location = new System.Drawing.Point(16, 382);
            this.oClose.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.oClose.Name = "oClose";
            this.oClose.Size = new System.Drawing.Size(100, 28);
            this.oClose.TabIndex = 0;
            this.oClose.Text = "Zamknij";
            this.oClose.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            this.oClose.UseVisualStyleBackColor = true;
            this.oClose.Click += new System.EventHandler(this.oClose_Click);
            // 
            // oImages
            // 
            this.oImages.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("oImages.ImageStream")));
            this.oImages.TransparentColor = System.Drawing.Color.Transparent;
            this.oImages.Images.SetKeyName(0, "FileOk.png");
            this.oImages.Images.SetKeyName(1, "FileOk1.png");
            this.oImages.Images.SetKeyName(2, "FileOk2.png");
            this.oImages.Images.SetKeyName(3, "FileOk3.png");
            // 
            // oSend
            // 
            this.oSend.Location = new System.Drawing.Point(857, 382);
            this.oSend.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.oSend.Name = "oSend";
            this.oSend.Size = new System.Drawing.Size(100, 28);
            this.oSend.TabIndex = 1;
            this.oSend.Text = "Wyślij";
            this.oSend.UseVisualStyleBackColor = true;
            this.oSend.Click += new System.EventHandler(this.btnSendJpk_Click);
            // 
            // oList
            // 
            this.oList.FormattingEnabled = true;
            this.oList.ItemHeight = 16;
            this.oList.Location = new System.Drawing.Point(16, 15);
            this.oList.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.oList.Name = "oList";
            this.oList.Size = new System.Drawing.Size(940, 356);
            this.oList.TabIndex = 2;
            this.oList.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.oList_DrawItem);
            // 
            // oDlg
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(973, 425);
            this.Controls.Add(this.oList);
            this.Controls.Add(this.oSend);
            this.Controls.Add(this.oClose);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "oDlg";
            this.Text = "Wysyłka PIT";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.oDlg_FormClosed);
            this.Load += new System.EventHandler(this.oDlg_Load);
            this.ResumeLayout(false);
        }

        private System.Windows.Forms.Button oClose;
        private System.Windows.Forms.Button oSend;
        private System.Windows.Forms.ListBox oList;
        private System.Windows.Forms.ImageList oImages;
    }
}
