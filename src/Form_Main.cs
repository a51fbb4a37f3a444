/*
 * Main window that keeps the groups in a DataTable of three string columns and shows their names
 * in a list box. Its button hands the table to the Form_Category dialog. Only when that dialog
 * closes with OK does the window take over the returned table, accept its changes and refill the
 * list in name order.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Data;

namespace Bison
{
    public class Form_Main : Form
    {
        // グループ表のタイムスタンプ列の名前
        public const string TIME_STAMP = "TimeStamp";

        private System.ComponentModel.IContainer components = null;
        private ListBox CategoryLbx;
        private Button CategoryBtn;

        DataTable categoryTable = new DataTable();

        /// <summary>
        /// components is never assigned in this class, so only base.Dispose does any work here.
        /// </summary>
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
            this.CategoryLbx = new ListBox();
            this.CategoryBtn = new Button();
            this.SuspendLayout();
            // 
            // CategoryLbx
            // 
            this.CategoryLbx.Location = new Point(12, 12);
            this.CategoryLbx.Name = "CategoryLbx";
            this.CategoryLbx.Size = new Size(268, 220);
            this.CategoryLbx.TabIndex = 0;
            // 
            // CategoryBtn
            // 
            this.CategoryBtn.Location = new Point(180, 240);
            this.CategoryBtn.Name = "CategoryBtn";
            this.CategoryBtn.Size = new Size(100, 23);
            this.CategoryBtn.TabIndex = 1;
            this.CategoryBtn.Text = "グループ編集";
            this.CategoryBtn.UseVisualStyleBackColor = true;
            this.CategoryBtn.Click += new EventHandler(this.CategoryBtn_Click);
            // 
            // Form_Main
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(292, 275);
            this.Controls.Add(this.CategoryLbx);
            this.Controls.Add(this.CategoryBtn);
            this.Name = "Form_Main";
            this.Text = "Bison";
            this.ResumeLayout(false);
        }

        public Form_Main()
        {
            InitializeComponent();

            // The columns exist before the first dialog opens. The timestamp is stored as text,
            // which the tests parse as a date.
            this.categoryTable.Columns.Add("CategoryName", typeof(string));
            this.categoryTable.Columns.Add("CategoryNameNS", typeof(string));
            this.categoryTable.Columns.Add(TIME_STAMP, typeof(string));
        }

        private void CategoryBtn_Click(object sender, EventArgs e)
        {
            // The current table is passed in, and the using block disposes the dialog whatever its
            // result.
            using (Form_Category form = new Form_Category(this, this.categoryTable))
            {
                if (form.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
                // 編集後の表を取り込み、削除行を除いて次回は元の行として渡す
                this.categoryTable = form.getValue();
                this.categoryTable.AcceptChanges();
            }

            // This is reached only after OK. The list is rebuilt from scratch, sorted ascending by
            // CategoryName, so additions, renames and deletions all show.
            this.CategoryLbx.Items.Clear();
            foreach (DataRow row in this.categoryTable.Select("", "CategoryName asc"))
            {
                this.CategoryLbx.Items.Add(row["CategoryName"]);
            }
        }
    }
}
