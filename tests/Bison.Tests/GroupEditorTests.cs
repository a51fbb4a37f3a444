/*
 * Drives the group editor through its real controls to check registering, renaming, deleting, OK
 * versus Cancel and the name box's byte limit. EditGroups and Delete first arm a polling timer
 * with When, and only then trigger the click or key that opens a modal window. They must go in
 * that order because the triggering call blocks inside that window's loop until it closes.
 * Keyboard input goes straight to WndProc by reflection, and controls are looked up by Name. A
 * failure inside a timer callback is recorded and rethrown on the test thread.
 */
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Bison.Tests
{
    // Form_Main is shown on a thread of its own; the modal dialogs are driven from timers in their message loops.
    public class GroupEditorTests
    {
        /// <summary>
        /// WM_CHAR carries one typed character, so the text box edits its text as it would for a
        /// key press.
        /// </summary>
        const int WM_KEYDOWN = 0x100;
        const int WM_CHAR = 0x102;

        [Fact]
        public void GroupsEditedInTheDialogReachTheMainWindowOnOKOnly()
        {
            WithMain(main =>
            {
                ListBox list = Get<ListBox>(main, "CategoryLbx");
                EditGroups(main, dialog =>
                {
                    Register(dialog, "営業");
                    Click(dialog, "OKBtn");
                });
                Assert.Equal(new object[] { "営業" }, list.Items.Cast<object>());

                EditGroups(main, dialog =>
                {
                    Select(dialog, 0);
                    Enter(dialog, "開発");
                    Click(dialog, "ChangeBtn");
                    Assert.Equal(new[] { "開発" }, Names(dialog));
                    Click(dialog, "CancelBtn");
                });
                // The rename was visible in the dialog, but Cancel leaves the main list as it was.
                Assert.Equal(new object[] { "営業" }, list.Items.Cast<object>());
            });
        }

        [Fact]
        public void RegisteredGroupTakesItsSortedPlaceAndBecomesTheSelectedRow()
        {
            WithMain(main => EditGroups(main, dialog =>
            {
                DataGridView grid = Get<DataGridView>(dialog, "CategoryDgv");
                foreach (string name in new[] { "b", "a", "a b" })
                {
                    Register(dialog, name);
                    // After each registration the new row is current and the only selected row,
                    // wherever the sort placed it.
                    Assert.Equal(name, grid.CurrentRow.Cells[0].Value);
                    Assert.Equal(new[] { grid.CurrentRow }, grid.SelectedRows.Cast<DataGridViewRow>());
                }
                Assert.Equal(new[] { "a", "a b", "b" }, Names(dialog));
                // Rows of the returned table are found by the name followed by "$$", and the new
                // row's timestamp must parse as a date.
                Assert.True(DateTime.TryParse(dialog.getValue().Rows.Find("a b$$")[Form_Main.TIME_STAMP] as string, out _));
                Assert.Equal(1, grid.Columns.Cast<DataGridViewColumn>().Count(c => c.Visible));
            }));
        }

        [Fact]
        public void RegisterIsRefusedForEmptyTakenOrReservedNamesAndAtTwentyGroups()
        {
            WithMain(main => EditGroups(main, dialog =>
            {
                Button regist = Get<Button>(dialog, "RegistBtn");
                Register(dialog, "it's");
                Assert.Equal(new[] { "it's" }, Names(dialog));
                // An empty name, a taken one or either reserved name disables the register button
                // as soon as it is typed.
                foreach (string name in new[] { "", "it's", "未設定", "全アカウント" })
                {
                    Enter(dialog, name);
                    Assert.False(regist.Enabled, name);
                }
                // A name that differs only in case still counts as new.
                Enter(dialog, "IT'S");
                Assert.True(regist.Enabled);

                // Together with "it's" these make 20 groups, after which no name can be
                // registered.
                for (int i = 2; i <= 20; i++)
                {
                    Register(dialog, "g" + i);
                }
                Enter(dialog, "x");
                Assert.False(regist.Enabled);
            }));
        }

        [Fact]
        public void SelectedGroupIsRenamedWithItsKey()
        {
            WithMain(main => EditGroups(main, dialog =>
            {
                Register(dialog, "a");
                Register(dialog, "b");
                // Making a row current copies its name into the text box.
                Select(dialog, 0);
                Assert.Equal("a", Get<TextBox>(dialog, "CategoryTbx").Text);

                Enter(dialog, "z");
                Click(dialog, "ChangeBtn");
                Assert.Equal(new[] { "b", "z" }, Names(dialog));
                // The renamed row is found under "z$$" and nothing remains under "a$$", while the
                // grid re-sorts to b, z.
                Assert.Equal("z", dialog.getValue().Rows.Find("z$$")["CategoryName"]);
                Assert.Null(dialog.getValue().Rows.Find("a$$"));
            }));
        }

        [Fact]
        public void DeleteAsksFirstByButtonAndByKeyAndFreesTheName()
        {
            WithMain(main => EditGroups(main, dialog =>
            {
                foreach (string name in new[] { "a", "b", "c" })
                {
                    Register(dialog, name);
                }
                Select(dialog, 1);
                // Cancelling the prompt keeps every row, and the question names the selected
                // group.
                Assert.Equal("bを削除しますか？", Delete(dialog, false, false));
                Assert.Equal(new[] { "a", "b", "c" }, Names(dialog));

                Select(dialog, 1);
                // Confirming deletes b, which leaves c at index 1 for the Delete-key case.
                Delete(dialog, false, true);
                Assert.Equal(new[] { "a", "c" }, Names(dialog));

                Select(dialog, 1);
                Assert.Equal("cを削除しますか？", Delete(dialog, true, true));
                Assert.Equal(new[] { "a" }, Names(dialog));

                Register(dialog, "b");
                Assert.Equal(new[] { "a", "b" }, Names(dialog));
            }));
        }

        [Fact]
        public void OKHandsBackTheEditsAndEscapeDoesNotClose()
        {
            WithMain(main =>
            {
                EditGroups(main, dialog =>
                {
                    Register(dialog, "a");
                    Register(dialog, "b");
                    Click(dialog, "OKBtn");
                });
                // This session starts from the table accepted after the first OK, so the row
                // states below reflect only this session's edits.
                EditGroups(main, dialog =>
                {
                    // Renaming a to x re-sorts the grid to b, x, so row 0 is then b.
                    Select(dialog, 0);
                    Enter(dialog, "x");
                    Click(dialog, "ChangeBtn");
                    Select(dialog, 0);
                    Delete(dialog, false, true);
                    // Only a renamed group is left, and it can still be deleted.
                    Assert.True(Get<Button>(dialog, "DeleteBtn").Enabled);
                    Register(dialog, "d");

                    TextBox box = Get<TextBox>(dialog, "CategoryTbx");
                    box.Text = "abc";
                    // Escape goes through the key preprocessing while the box holds text, and the
                    // dialog must stay open with no result.
                    Message key = Message.Create(box.Handle, WM_KEYDOWN, (IntPtr)Keys.Escape, IntPtr.Zero);
                    box.PreProcessMessage(ref key);
                    Assert.True(dialog.Visible);
                    Assert.Equal(DialogResult.None, dialog.DialogResult);
                    // ProcessCmdKey is protected, so it is called by reflection, and Ctrl+A must
                    // select all of "abc".
                    typeof(Form).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)
                        .Invoke(dialog, new object[] { key, Keys.Control | Keys.A });
                    Assert.Equal(3, box.SelectionLength);

                    DataTable table = dialog.getValue();
                    // A deleted row's name exists only in its Original version.
                    Assert.Equal("b", table.Select("", "", DataViewRowState.Deleted).Single()["CategoryName", DataRowVersion.Original]);
                    Assert.Equal(DataRowState.Modified, table.Rows.Find("x$$").RowState);
                    Assert.Equal(DataRowState.Added, table.Rows.Find("d$$").RowState);
                    Click(dialog, "OKBtn");
                });
                Assert.Equal(new object[] { "d", "x" }, Get<ListBox>(main, "CategoryLbx").Items.Cast<object>());
            });
        }

        [Fact]
        public void NameBoxTakesAtMostTwentyShiftJisBytesTypedOrPasted()
        {
            WithMain(main => EditGroups(main, dialog =>
            {
                TextBox box = Get<TextBox>(dialog, "CategoryTbx");
                // Typed one at a time, the 21st single-byte character is refused.
                Type(box, new string('a', 21));
                Assert.Equal(new string('a', 20), box.Text);

                box.Clear();
                // Each 'グ' is two bytes in Shift_JIS, so ten fill the 20 bytes and the eleventh is
                // refused.
                Type(box, new string('グ', 11));
                Assert.Equal(new string('グ', 10), box.Text);

                box.Text = "abc";
                box.SelectionStart = 0;
                // Nine pasted before "abc" would need 21 bytes, so the box keeps eight of them and
                // the existing text.
                Clipboard.SetText(new string('グ', 9));
                box.Paste();
                Assert.Equal(new string('グ', 8) + "abc", box.Text);
            }));
        }

        static void WithMain(Action<Form_Main> body)
        {
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                // An exception thrown in the message loop, such as a failed assertion in a timer
                // callback, is passed here instead of ending the loop. Only the first one is kept.
                ThreadExceptionEventHandler handler = (s, e) => error = error ?? e.Exception;
                Application.ThreadException += handler;
                Form_Main main = new Form_Main();
                try
                {
                    // Show is enough, because the loops that fire the timers are those of the
                    // modal dialogs opened from body.
                    main.Show();
                    body(main);
                }
                catch (Exception e)
                {
                    error = error ?? e;
                }
                finally
                {
                    main.Dispose();
                    Application.ThreadException -= handler;
                }
            });
            // A background thread cannot keep the test process alive if the UI hangs past the
            // timeout.
            thread.IsBackground = true;
            // WinForms controls and the clipboard used by the paste test need a single-threaded
            // apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(60000), "timed out");
            if (error != null)
            {
                // Rethrows the first recorded error on the test thread, keeping its original stack
                // trace.
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        // Clicks グループ編集 and runs act in the dialog, which is cancelled if act does not close it.
        static void EditGroups(Form_Main main, Action<Form_Category> act)
        {
            When(() => main.OwnedForms.OfType<Form_Category>().FirstOrDefault(f => f.Visible), dialog =>
            {
                try
                {
                    act(dialog);
                }
                finally
                {
                    // If act left the dialog open, even by throwing, setting Cancel ends its
                    // ShowDialog so the click below can return.
                    if (dialog.DialogResult == DialogResult.None)
                    {
                        dialog.DialogResult = DialogResult.Cancel;
                    }
                }
            });
            // The click comes last because it blocks in the dialog's modal loop, where the timer
            // armed above fires.
            Click(main, "CategoryBtn");
        }

        // Calls act with what find returns, once it returns something, from the running message loop.
        static void When<T>(Func<T> find, Action<T> act) where T : class
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 50;
            timer.Tick += (s, e) =>
            {
                T found = find();
                if (found != null)
                {
                    // The timer is disposed before act runs, so it cannot fire again inside
                    // further modal loops that act opens.
                    timer.Dispose();
                    act(found);
                }
            };
            timer.Start();
        }

        // Deletes the selected group with 削除 or the Delete key, answers the prompt and returns its question.
        static string Delete(Form_Category dialog, bool byKey, bool ok)
        {
            string asked = null;
            When(() => Application.OpenForms.OfType<Form>().FirstOrDefault(f => f.Visible && f.Text == "グループ削除"), box =>
            {
                // The question is read from the prompt's non-public UIAMessage property, and the
                // prompt is then answered with its accept or cancel button.
                asked = (string)box.GetType().GetProperty("UIAMessage", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                ((Button)(ok ? box.AcceptButton : box.CancelButton)).PerformClick();
            });
            if (byKey)
            {
                // Keys.Delete travels as the WM_KEYDOWN virtual-key code.
                Send(Get<DataGridView>(dialog, "CategoryDgv"), WM_KEYDOWN, (char)Keys.Delete);
            }
            else
            {
                Click(dialog, "DeleteBtn");
            }
            // The prompt's loop ran during the click or key, so asked is already set here.
            return asked;
        }

        static void Register(Form_Category dialog, string name)
        {
            Enter(dialog, name);
            Click(dialog, "RegistBtn");
        }

        static void Enter(Form_Category dialog, string text)
        {
            TextBox box = Get<TextBox>(dialog, "CategoryTbx");
            box.Clear();
            Type(box, text);
        }

        static void Type(Control control, string text)
        {
            foreach (char c in text)
            {
                Send(control, WM_CHAR, c);
            }
        }

        static void Send(Control control, int msg, char key)
        {
            object[] args = { Message.Create(control.Handle, msg, (IntPtr)key, IntPtr.Zero) };
            // WndProc is protected, so it is invoked by reflection, and the message is handled at
            // once, bypassing the message queue.
            typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, args);
        }

        static void Select(Form_Category dialog, int row)
        {
            DataGridView grid = Get<DataGridView>(dialog, "CategoryDgv");
            // Changing CurrentCell is what makes the dialog fill its text box.
            grid.CurrentCell = grid[0, row];
        }

        static string[] Names(Form_Category dialog)
        {
            return Get<DataGridView>(dialog, "CategoryDgv").Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Value).ToArray();
        }

        static void Click(Control parent, string name)
        {
            Get<Button>(parent, name).PerformClick();
        }

        static T Get<T>(Control parent, string name) where T : Control
        {
            // The Controls indexer searches only direct children by Name and gives null for a
            // missing name.
            return (T)parent.Controls[name];
        }
    }
}
