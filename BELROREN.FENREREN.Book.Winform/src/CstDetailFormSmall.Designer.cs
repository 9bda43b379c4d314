namespace BELROREN.FENREREN.Book.Winform
{
    partial class CstDetailFormSmall
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CstDetailFormSmall));
            this.SuspendLayout();
            // 
            // CstDetailFormSmall
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(14F, 27F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "CstDetailFormSmall";
            this.Text = "来电显示";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.CstDetailFormSmall_FormClosing);
            this.Load += new System.EventHandler(this.CstDetailFormSmall_Load);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
