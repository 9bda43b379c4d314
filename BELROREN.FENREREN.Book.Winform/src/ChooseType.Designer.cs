namespace BELROREN.FENREREN.Book.Winform
{
    partial class ChooseType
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
            this.radPC = new System.Windows.Forms.RadioButton();
            this.radPad = new System.Windows.Forms.RadioButton();
            this.btnSure = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // radPC
            // 
            this.radPC.AutoSize = true;
            this.radPC.Location = new System.Drawing.Point(50, 28);
            this.radPC.Name = "radPC";
            this.radPC.Size = new System.Drawing.Size(71, 31);
            this.radPC.TabIndex = 0;
            this.radPC.TabStop = true;
            this.radPC.Text = "PC";
            this.radPC.UseVisualStyleBackColor = true;
            // 
            // radPad
            // 
            this.radPad.AutoSize = true;
            this.radPad.Location = new System.Drawing.Point(252, 28);
            this.radPad.Name = "radPad";
            this.radPad.Size = new System.Drawing.Size(85, 31);
            this.radPad.TabIndex = 0;
            this.radPad.Text = "Pad";
            this.radPad.UseVisualStyleBackColor = true;
            // 
            // btnSure
            // 
            this.btnSure.AllowDrop = true;
            this.btnSure.Location = new System.Drawing.Point(403, 87);
            this.btnSure.Name = "btnSure";
            this.btnSure.Size = new System.Drawing.Size(127, 44);
            this.btnSure.TabIndex = 1;
            this.btnSure.Text = "确定";
            this.btnSure.UseVisualStyleBackColor = true;
            this.btnSure.Click += new System.EventHandler(this.btnSure_Click);
            // 
            // ChooseType
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(14F, 27F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(557, 143);
            this.Controls.Add(this.btnSure);
            this.Controls.Add(this.radPad);
            this.Controls.Add(this.radPC);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "ChooseType";
            this.Text = "安装类型";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.RadioButton radPC;
        private System.Windows.Forms.RadioButton radPad;
        private System.Windows.Forms.Button btnSure;
    }
}
