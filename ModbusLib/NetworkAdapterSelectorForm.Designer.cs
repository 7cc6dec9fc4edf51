namespace ModbusLib
{
    partial class NetworkAdapterSelectorForm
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
            this.comboBoxNetIfName = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.button1 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // comboBoxNetIfName
            // 
            this.comboBoxNetIfName.FormattingEnabled = true;
            this.comboBoxNetIfName.Location = new System.Drawing.Point(15, 28);
            this.comboBoxNetIfName.Name = "comboBoxNetIfName";
            this.comboBoxNetIfName.Size = new System.Drawing.Size(354, 21);
            this.comboBoxNetIfName.TabIndex = 1;
            this.comboBoxNetIfName.SelectedIndexChanged += new System.EventHandler(this.comboBoxNetIfName_SelectedIndexChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(12, 9);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(113, 16);
            this.label1.TabIndex = 2;
            this.label1.Text = "Netzwerkadapter:";
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(115, 55);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(150, 56);
            this.button1.TabIndex = 3;
            this.button1.Text = "OK";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // NetworkAdapterSelectorForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(383, 117);
            this.ControlBox = false;
            this.Controls.Add(this.button1);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.comboBoxNetIfName);
            this.Name = "NetworkAdapterSelectorForm";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Netzwerk Adapter Auswahl...";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.ComboBox comboBoxNetIfName;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button button1;
    }
}
