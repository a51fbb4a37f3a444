/*
 * A modal dialog for editing a list of group names. It works on a private copy of the table the
 * caller passes in. The constructor imports that table's rows into cdt, accepts them and binds the
 * grid to it. The register, change and delete handlers then add, rename or mark rows deleted, so
 * the table returned by getValue carries those edits as row states. Each row is keyed by its name
 * with END_CHAR appended, and the button and text box handlers all test for duplicate and reserved
 * names through CheckGroupName, while the text box and the grid selection decide which buttons are
 * enabled.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Data;
using System.Collections.Generic;
using System.Linq;

namespace Bison
{
    public class Form_Category : Form
    {
        /// <summary>
        /// Serves twice: as the most rows the list may hold and as the byte limit given to the text
        /// box.
        /// </summary>
        private const int REGIST_MAX = 20;

        private System.ComponentModel.IContainer components = null;
        private InputCheckTextBox CategoryTbx;
        private Button RegistBtn;
        private Button ChangeBtn;
        private Button DeleteBtn;
        private Button OKBtn;
        private Button CancelBtn;
        private DataGridView CategoryDgv;
        private DataGridViewTextBoxColumn Column_CategoryName;
        private DataGridViewTextBoxColumn Column_CategoryNameNS;
        /// <summary>
        /// Stays false until the form is shown, so SelectionChanged ignores the selection changes
        /// raised while the grid binds to cdt.
        /// </summary>
        private bool cell_selected;

        /// <summary>
        /// Appended to each name to form the CategoryNameNS key; for example, "Work" becomes
        /// "Work$$". ChangeBtn_Click finds rows by rebuilding the key this way, so every row in cdt
        /// has to follow this form.
        /// </summary>
        string END_CHAR = "$$";
        List<string> categoryList = new List<string>();
        /// <summary>
        /// Working copy of the caller's table; getValue hands out this same instance.
        /// </summary>
        DataTable cdt = new DataTable();

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout and event wiring. The two grid columns are created here but are only
        /// added to the grid in the constructor, before it is bound.
        /// </summary>
        private void InitializeComponent()
        {
            this.CategoryTbx = new InputCheckTextBox();
            this.RegistBtn = new Button();
            this.ChangeBtn = new Button();
            this.DeleteBtn = new Button();
            this.OKBtn = new Button();
            this.CancelBtn = new Button();
            this.CategoryDgv = new DataGridView();
            this.Column_CategoryName = new DataGridViewTextBoxColumn();
            this.Column_CategoryNameNS = new DataGridViewTextBoxColumn();
            ((System.ComponentModel.ISupportInitialize)(this.CategoryDgv)).BeginInit();
            this.SuspendLayout();
            // 
            // CategoryTbx
            // 
            this.CategoryTbx.Location = new Point(25, 166);
            this.CategoryTbx.Name = "CategoryTbx";
            this.CategoryTbx.Size = new Size(238, 19);
            this.CategoryTbx.TabIndex = 1;
            this.CategoryTbx.TextChanged += new EventHandler(this.CategoryTbx_TextChanged);
            // 
            // RegistBtn
            // 
            this.RegistBtn.Location = new Point(25, 203);
            this.RegistBtn.Name = "RegistBtn";
            this.RegistBtn.Size = new Size(75, 23);
            this.RegistBtn.TabIndex = 2;
            this.RegistBtn.Text = "新規登録";
            this.RegistBtn.UseVisualStyleBackColor = true;
            this.RegistBtn.Click += new EventHandler(this.RegistBtn_Click);
            // 
            // ChangeBtn
            // 
            this.ChangeBtn.Location = new Point(106, 203);
            this.ChangeBtn.Name = "ChangeBtn";
            this.ChangeBtn.Size = new Size(75, 23);
            this.ChangeBtn.TabIndex = 3;
            this.ChangeBtn.Text = "変更";
            this.ChangeBtn.UseVisualStyleBackColor = true;
            this.ChangeBtn.Click += new EventHandler(this.ChangeBtn_Click);
            // 
            // DeleteBtn
            // 
            this.DeleteBtn.Location = new Point(188, 203);
            this.DeleteBtn.Name = "DeleteBtn";
            this.DeleteBtn.Size = new Size(75, 23);
            this.DeleteBtn.TabIndex = 4;
            this.DeleteBtn.Text = "削除";
            this.DeleteBtn.UseVisualStyleBackColor = true;
            this.DeleteBtn.Click += new EventHandler(this.DeleteBtn_Click);
            // 
            // OKBtn
            // 
            this.OKBtn.Location = new Point(106, 251);
            this.OKBtn.Name = "OKBtn";
            this.OKBtn.Size = new Size(75, 23);
            this.OKBtn.TabIndex = 5;
            this.OKBtn.Text = "OK";
            this.OKBtn.UseVisualStyleBackColor = true;
            this.OKBtn.Click += new EventHandler(this.btn_OK_Click);
            // 
            // CancelBtn
            // 
            this.CancelBtn.DialogResult = DialogResult.Cancel;
            this.CancelBtn.Location = new Point(188, 251);
            this.CancelBtn.Name = "CancelBtn";
            this.CancelBtn.Size = new Size(75, 23);
            this.CancelBtn.TabIndex = 6;
            this.CancelBtn.Text = "キャンセル";
            this.CancelBtn.UseVisualStyleBackColor = true;
            this.CancelBtn.Click += new EventHandler(this.btn_Cancel_Click);
            // 
            // CategoryDgv
            // 
            this.CategoryDgv.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.CategoryDgv.Location = new Point(25, 12);
            this.CategoryDgv.MultiSelect = false;
            this.CategoryDgv.Name = "CategoryDgv";
            this.CategoryDgv.ReadOnly = true;
            this.CategoryDgv.RowHeadersVisible = false;
            this.CategoryDgv.RowTemplate.Height = 21;
            this.CategoryDgv.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.CategoryDgv.Size = new Size(238, 150);
            this.CategoryDgv.TabIndex = 7;
            this.CategoryDgv.SelectionChanged += new EventHandler(this.CategoryDgv_SelectionChanged);
            this.CategoryDgv.Click += new EventHandler(this.CategoryDgv_Click);
            // 
            // Column_CategoryName
            // 
            this.Column_CategoryName.DataPropertyName = "CategoryName";
            this.Column_CategoryName.HeaderText = "グループ名";
            this.Column_CategoryName.Name = "Column_CategoryName";
            this.Column_CategoryName.ReadOnly = true;
            this.Column_CategoryName.SortMode = DataGridViewColumnSortMode.NotSortable;
            // 
            // Column_CategoryNameNS
            // 
            this.Column_CategoryNameNS.DataPropertyName = "CategoryNameNS";
            this.Column_CategoryNameNS.HeaderText = "ダミーカラム";
            this.Column_CategoryNameNS.Name = "CategoryNameNS";
            this.Column_CategoryNameNS.ReadOnly = true;
            this.Column_CategoryNameNS.SortMode = DataGridViewColumnSortMode.NotSortable;
            // 
            // Form_Category
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.CancelBtn;
            this.ClientSize = new Size(292, 286);
            this.Controls.Add(this.CategoryDgv);
            this.Controls.Add(this.CancelBtn);
            this.Controls.Add(this.OKBtn);
            this.Controls.Add(this.DeleteBtn);
            this.Controls.Add(this.ChangeBtn);
            this.Controls.Add(this.RegistBtn);
            this.Controls.Add(this.CategoryTbx);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form_Category";
            this.ShowIcon = false;
            this.Text = "グループ編集";
            this.Shown += new EventHandler(this.Form_Category_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.CategoryDgv)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        public Form_Category(Form owner, DataTable dt)
        {
            InitializeComponent();
            // As an owned form, the dialog stays above its owner.
            owner.AddOwnedForm(this);

            this.FormBorderStyle = FormBorderStyle.FixedSingle;

            // CategoryNameNS is the primary key and comparisons are case sensitive, so "Work" and
            // "work" count as separate groups.
            DataColumn[] keys = new DataColumn[1];
            cdt.Columns.Add("CategoryName", typeof(string));
            keys[0] = cdt.Columns.Add("CategoryNameNS", typeof(string));
            cdt.Columns.Add(Form_Main.TIME_STAMP, typeof(string));
            cdt.DefaultView.Sort = "CategoryName asc";
            cdt.PrimaryKey = keys;
            cdt.CaseSensitive = true;

            // Rows are copied in name order and matched to cdt's columns by name; dt needs a
            // CategoryName column for this Select to work.
            DataRow[] foundRows = dt.Select("", "CategoryName asc");
            foreach (DataRow row in foundRows)
            {
                cdt.ImportRow(row);
            }
            // Marks the imported rows Unchanged, so afterwards only this dialog's edits show as
            // Added, Modified or Deleted.
            cdt.AcceptChanges();
            // The designer columns are added before DataSource is set, so binding fills them by
            // DataPropertyName and generates a further column only for the time stamp, which ends
            // up at index 2.
            this.CategoryDgv.Columns.AddRange(new DataGridViewColumn[]{Column_CategoryName, Column_CategoryNameNS});
            this.CategoryDgv.DataSource = cdt;
            this.CategoryDgv.AllowUserToAddRows = false;
            this.CategoryDgv.AllowUserToDeleteRows = false;
            this.CategoryDgv.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.CategoryDgv.AllowUserToResizeRows = false;

            // Only the name column stays visible; index 1 is the key column and index 2 is the
            // generated time stamp column.
            this.CategoryDgv.Columns[1].Visible = false;
            this.CategoryDgv.Columns[2].Visible = false;

            this.CategoryTbx.MaxByteLength = REGIST_MAX;
            this.CategoryTbx.CharacterCasing = CharacterCasing.Normal;

            // All three edit buttons start disabled; the text box and selection handlers turn them
            // on.
            this.RegistBtn.Enabled = false;
            this.ChangeBtn.Enabled = false;
            this.DeleteBtn.Enabled = false;

            this.cell_selected = false;

            this.CategoryDgv.KeyDown += new KeyEventHandler(this.CategoryDgv_KeyDown);
        }

        // KeyDownイベントハンドラ
        private void CategoryDgv_KeyDown(object sender, KeyEventArgs e)
        {
            // The grid's own Delete handling is off (AllowUserToDeleteRows; Mono ignores Handled), so
            // the deletion goes only through the confirmation prompt.
            if (e.KeyCode == Keys.Delete)
            {
                e.Handled = true;

                DeleteBtn_Click(sender, e);
            }
        }

        /// <summary>
        /// Returns the live table rather than a copy; the caller reads the edits from its row
        /// states.
        /// </summary>
        public DataTable getValue()
        {
            return cdt;
        }

        private void btn_OK_Click(object sender, EventArgs e)
        {
            // Setting DialogResult closes the modal dialog with OK.
            this.DialogResult = DialogResult.OK;
        }

        private void btn_Cancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }

        private void RegistBtn_Click(object sender, EventArgs e)
        {
            if (!this.CategoryTbx.Text.Equals(""))
            {
                // A duplicate or reserved name is rejected and the input is discarded.
                if (!this.CheckGroupName(this.CategoryTbx.Text))
                {
                    MsgBoxEx.Show(this, "同一グループ名が存在しています。\r\n別のグループ名を入力してください。", "グループ新規登録", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    this.CategoryTbx.Clear();
                    return;
                }

                // The new row's key is the name plus END_CHAR. The primary key would throw on a
                // duplicate, which the check above rules out among current rows.
                DataRow row = cdt.NewRow();
                row["CategoryName"] = this.CategoryTbx.Text;
                row["CategoryNameNS"] = this.CategoryTbx.Text + END_CHAR;
                row[Form_Main.TIME_STAMP] = DateTime.Now.ToString();
                cdt.Rows.Add(row);

                // 最大20個達したらボタンをdisableにする
                if (cdt.Select("", "", DataViewRowState.CurrentRows).Count() >= REGIST_MAX)
                {
                    this.RegistBtn.Enabled = false;
                    this.DeleteBtn.Enabled = true;
                }

                // Finds the new row's position among the table's rows and scrolls the grid to the
                // row at that same index.
                DataRow[] rows = cdt.Select();
                for (int i = 0; i < rows.Length; i++)
                {
                    if (rows[i]["CategoryNameNS"] == row["CategoryNameNS"])
                    {
                        this.CategoryDgv.FirstDisplayedCell = CategoryDgv.Rows[i].Cells[0];
                        this.CategoryDgv.CurrentCell = CategoryDgv.Rows[i].Cells[0];
                        break;
                    }
                }
            }
            // どのように登録してもタイムスタンプを更新する
            UpdateTimeStamp();
            // Clearing the box raises TextChanged when it held text, which turns Register and
            // Change off again.
            this.CategoryTbx.Clear();
        }

        private void ChangeBtn_Click(object sender, EventArgs e)
        {
            // Works on the grid's current row; the new name comes from the text box.
            DataGridViewRow drv = CategoryDgv.CurrentRow;

            if (!this.CheckGroupName(this.CategoryTbx.Text))
            {
                MsgBoxEx.Show(this, "同一グループ名が存在しています。\r\n別のグループ名を入力してください。", "グループ新規登録", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                this.CategoryTbx.Clear();
                return;
            }

            // The row is found by rebuilding its key from the displayed name; for example, "Work"
            // is looked up as "Work$$".
            DataRow row = this.cdt.Rows.Find(drv.Cells[0].Value + END_CHAR);
            // Renaming changes the primary key; CheckGroupName above keeps it unique, otherwise
            // the assignment would throw a ConstraintException. The edit is ended only after all three
            // values are set: under Mono the grid re-sorts on each change and refills the text box.
            row.BeginEdit();
            row["CategoryName"] = this.CategoryTbx.Text;
            row["CategoryNameNS"] = this.CategoryTbx.Text + END_CHAR;
            row[Form_Main.TIME_STAMP] = DateTime.Now.ToString();
            row.EndEdit();
            this.CategoryTbx.Clear();
        }

        /// <summary>
        /// Writes the current time into every row that is not deleted. Deleted rows are skipped
        /// because a row marked Deleted cannot be written to.
        /// </summary>
        private void UpdateTimeStamp()
        {
            // 削除されていない全行のタイムスタンプを更新する
            foreach (DataRow row in this.cdt.Rows)
            {
                if (row.RowState != DataRowState.Deleted)
                {
                    row[Form_Main.TIME_STAMP] = DateTime.Now.ToString();
                }
            }
        }

        private void DeleteBtn_Click(object sender, EventArgs e)
        {
            // There is nothing to delete when the grid has no current row, as after the Shown
            // handler clears it.
            if (CategoryDgv.CurrentRow == null)
            {
                return;
            }

            DataGridViewRow drv = CategoryDgv.CurrentRow;

            // The current row must also be selected, so a Delete key press with nothing
            // highlighted does nothing.
            if (!drv.Selected)
            {
                return;
            }

            string s = drv.Cells[0].Value.ToString();

            DialogResult result = MsgBoxEx.Show(this, s + "を削除しますか？", "グループ削除",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk);

            if (result == DialogResult.Cancel)
            {
                return;
            }

            // Looks the row up by the hidden key column.
            DataRow row = this.cdt.Rows.Find(drv.Cells[1].Value);

            // A row added in this session disappears at once. A row from the caller's table stays
            // in cdt marked Deleted, and the CurrentRows selects below no longer count it.
            row.Delete();

            // With no rows left, Change and Delete have nothing to act on.
            if (cdt.Select("", "", DataViewRowState.CurrentRows).Count() <= 0)
            {
                this.DeleteBtn.Enabled = false;
                this.ChangeBtn.Enabled = false;

            }
            else if (cdt.Select("", "", DataViewRowState.CurrentRows).Count() > 0 &&
                cdt.Select("", "", DataViewRowState.CurrentRows).Count() <= REGIST_MAX)
            {
                this.DeleteBtn.Enabled = true;
                this.ChangeBtn.Enabled = true;
            }
            // A delete always leaves room below REGIST_MAX, so registering is allowed again.
            this.RegistBtn.Enabled = true;
            this.CategoryTbx.Clear();

        }

        private void CategoryTbx_TextChanged(object sender, EventArgs e)
        {

            // An empty, taken or reserved name turns off both Register and Change.
            if (this.CategoryTbx.Text.Length <= 0 || !this.CheckGroupName(this.CategoryTbx.Text))
            {
                this.RegistBtn.Enabled = false;
                this.ChangeBtn.Enabled = false;
                return;
            }

            // Register is only turned on while there is room for another row; with 20 rows it is
            // left as it was.
            if (cdt.Select("", "", DataViewRowState.CurrentRows).Count() < REGIST_MAX)
            {
                this.RegistBtn.Enabled = true;
            }
            if (this.CategoryDgv.CurrentRow != null)
            {
                this.ChangeBtn.Enabled = true;
            }
        }

        private void Form_Category_Shown(object sender, EventArgs e)
        {
            // Clearing the current cell before setting cell_selected keeps the first row's name
            // out of the text box when the dialog opens.
            this.CategoryDgv.CurrentCell = null;
            this.cell_selected = true;
            // Mono's binding makes the time stamp column again when the grid's handle is created.
            this.CategoryDgv.Columns[2].Visible = false;
        }

        private void CategoryDgv_SelectionChanged(object sender, EventArgs e)
        {
            // Mono moves the current cell onto a row with no value while it removes a deleted row.
            if (this.cell_selected && this.CategoryDgv.CurrentCell != null && this.CategoryDgv.CurrentCell.Value != null)
            {
                // Copying the name raises TextChanged. The name then normally matches its own row,
                // so CheckGroupName below rejects it and Register and Change stay off until the
                // text is edited.
                this.CategoryTbx.Text = this.CategoryDgv.CurrentCell.Value.ToString();
                // カーソル位置が移動した際に、ボタンの状態も更新する
                if (!this.CheckGroupName(this.CategoryTbx.Text))
                {
                    this.RegistBtn.Enabled = false;
                    this.ChangeBtn.Enabled = false;
                }
                else
                {
                    this.RegistBtn.Enabled = true;
                    this.ChangeBtn.Enabled = true;
                }
                this.DeleteBtn.Enabled = true;
            }
        }

        private void CategoryDgv_Click(object sender, EventArgs e)
        {
            if (this.CategoryDgv.CurrentCell != null)
            {
                // Copies the name again on a click, which also covers clicks on the row that is
                // already current.
                this.CategoryTbx.Text = this.CategoryDgv.CurrentCell.Value.ToString();
            }
        }

        /// <summary>
        /// Returns true only when the name is free: no current row has the key name plus END_CHAR,
        /// and the name is neither of the two reserved names below. Single quotes are doubled for
        /// the filter syntax, so A'B becomes CategoryNameNS = 'A''B$$'. If the filter cannot be
        /// evaluated, the name is treated as taken.
        /// </summary>
        public bool CheckGroupName(string name)
        {
            bool flag = false;
            string selectStr = "CategoryNameNS = '" + (name + this.END_CHAR).Replace("'", "''") + "'";

            this.cdt.CaseSensitive = true;

            DataRow[] foundRows = null;
            try
            {
                foundRows = this.cdt.Select(selectStr);
            }
            catch
            {
                return false;
            }

            if (foundRows.Count() > 0)
            {
                flag = false;
            }
            else if (name != "未設定" && name != "全アカウント")
            {
                flag = true;
            }
            else
            {
                flag = false;
            }

            return flag;

        }

        /// <summary>
        /// Intercepts keys before the controls and the form's dialog-key handling see them.
        /// </summary>
        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
        {
            // These Ctrl shortcuts are consumed, so they do nothing in this dialog.
            if (keyData == (Keys.O | Keys.Control) ||
                keyData == (Keys.S | Keys.Control) ||
                keyData == (Keys.B | Keys.Control) ||
                keyData == (Keys.R | Keys.Control) ||
                keyData == (Keys.F1 | Keys.Control) ||
                keyData == (Keys.F2 | Keys.Control) ||
                keyData == (Keys.F3 | Keys.Control) ||
                keyData == (Keys.F4 | Keys.Control) ||
                keyData == (Keys.K | Keys.Control) ||
                keyData == (Keys.U | Keys.Control))
            {
                // Do nothing.
                return true;
            }

            // 全選択
            if (keyData == (Keys.A | Keys.Control))
            {
                // Ctrl+A is consumed even when the text box does not have focus.
                if (this.ActiveControl is InputCheckTextBox)
                {
                    ((InputCheckTextBox)this.ActiveControl).SelectAll();
                }

                return true;
            }

            // 切り取り
            if (keyData == (Keys.X | Keys.Control))
            {
                if (this.ActiveControl is InputCheckTextBox)
                {
                    ((InputCheckTextBox)this.ActiveControl).Cut();
                }
                return true;
            }

            //ＥＳＣキーを無効化
            if (keyData == Keys.Escape)
            {
                // Consuming Escape here keeps it from reaching the form's CancelButton, so Escape
                // does not close the dialog.
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);

        }
    }
}
