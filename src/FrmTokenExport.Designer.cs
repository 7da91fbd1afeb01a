namespace TokenExportAnaf
{
    partial class FrmTokenExport
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  Clean up any resources being used.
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
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            lblStatus = new Label();
            this.SuspendLayout();

            // lblStatus
            lblStatus.AutoSize = true;
            lblStatus.Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point);
            lblStatus.Location = new Point(20, 35);
            lblStatus.Name = "lblStatus";
            lblStatus.Size = new Size(154, 19);
            lblStatus.TabIndex = 0;
            lblStatus.Text = "Se porneste procesul...";

            // FrmTokenExport
            this.AutoScaleDimensions = new SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(500, 100);
            this.Controls.Add(lblStatus);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmTokenExport";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Export token ANAF";
            this.Shown += FrmTokenExport_Shown;

            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private Label lblStatus;
    }
}
