/*
 * Shows the user's symbol lists in a name-sorted list box and lets the user create, rename, delete
 * and fill them through the SymbolListsCacheManager passed in. Each button handler asks the user
 * through a small name dialog, a Yes/No box or EditSymbolListDialog, calls the manager, then
 * refills the list box so the view matches the cache. The manager's SymbolListsReadyUpdate event
 * also triggers a refill, moved onto the UI thread. With a null manager the list stays empty and
 * every button is disabled. Minimizing the window, or a close by the user, raises CloseMinimized,
 * and a user close only hides the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// "Manage Symbol Lists": the user's symbol lists on the server, to create, rename, delete
    /// and fill. One window for the program (GuiEnvironment.symbolListForm); closing it only
    /// hides it.
    /// </summary>
    public class SymbolListForm : Form
    {
        private readonly SymbolListsCacheManager _lists;
        private readonly ListBox _listBox = new ListBox();
        private readonly Button _new = new Button { Text = "New..." };
        private readonly Button _rename = new Button { Text = "Rename..." };
        private readonly Button _edit = new Button { Text = "Symbols..." };
        private readonly Button _delete = new Button { Text = "Delete" };

        /// <summary>Raised when the window is closed or minimized (it stays alive, hidden).</summary>
        public event SymbolListFormCloseMinimizedHandler CloseMinimized;

        public SymbolListForm(SymbolListsCacheManager lists)
        {
            _lists = lists;
            Text = "Symbol Lists";
            Icon = GuiEnvironment.Icon;
            ClientSize = new Size(360, 320);
            MinimumSize = new Size(260, 200);

            _listBox.Location = new Point(8, 8);
            _listBox.Size = new Size(250, 304);
            _listBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _listBox.DisplayMember = "Name";
            _listBox.SelectedIndexChanged += (s, e) => EnableButtons();
            _listBox.DoubleClick += (s, e) => EditSymbols();

            int top = 8;
            // Stacks the four buttons down the right edge 32 pixels apart, so their tops are at 8,
            // 40, 72 and 104.
            foreach (Button button in new[] { _new, _rename, _edit, _delete })
            {
                button.Location = new Point(268, top);
                button.Size = new Size(84, 26);
                button.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                top += 32;
            }
            _new.Click += (s, e) => NewList();
            _rename.Click += (s, e) => RenameList();
            _edit.Click += (s, e) => EditSymbols();
            _delete.Click += (s, e) => DeleteList();
            Controls.AddRange(new Control[] { _listBox, _new, _rename, _edit, _delete });

            // Without this subscription the window would only refresh after its own edits, not
            // when a server refresh completes.
            if (_lists != null)
                _lists.SymbolListsReadyUpdate += OnListsChanged;
            selectTheFont();
            FillList();
        }

        public void selectTheFont()
        {
            Font = GuiEnvironment.FontSettings;
        }

        private SymbolListsCacheManager.SymbolListInfo Selected
        {
            get { return _listBox.SelectedItem as SymbolListsCacheManager.SymbolListInfo; }
        }

        private void OnListsChanged(SymbolListsCacheManager sender)
        {
            // Raised on the connection's thread.
            if (IsDisposed) return;
            // BeginInvoke queues FillList on the UI thread without blocking the connection's
            // thread; touching the list box directly from that thread is not allowed in WinForms.
            if (InvokeRequired)
                BeginInvoke(new MethodInvoker(FillList));
            else
                FillList();
        }

        private void FillList()
        {
            // The selection is taken by Id before Clear, which drops it, so the same list is
            // selected again after the refill even if its name or position changed; with nothing
            // selected keep is null and no item matches.
            int? keep = Selected == null ? (int?)null : Selected.Id;
            _listBox.BeginUpdate();
            _listBox.Items.Clear();
            if (_lists != null)
                foreach (var list in _lists.GetSymbolLists().OrderBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    _listBox.Items.Add(list);
                    if (list.Id == keep) _listBox.SelectedItem = list;
                }
            _listBox.EndUpdate();
            EnableButtons();
        }

        private void EnableButtons()
        {
            bool any = Selected != null;
            // New needs only a manager; the other three act on a selected list, so they are
            // enabled only when one is selected.
            _new.Enabled = _lists != null;
            _rename.Enabled = _edit.Enabled = _delete.Enabled = any;
        }

        private string AskName(string title, string name)
        {
            using (Form ask = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(280, 74), Font = Font })
            {
                TextBox box = new TextBox { Text = name ?? "", Location = new Point(8, 8), Size = new Size(264, 22) };
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(116, 40) };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(197, 40) };
                ask.Controls.AddRange(new Control[] { box, ok, cancel });
                ask.AcceptButton = ok;
                ask.CancelButton = cancel;
                // Cancel, Escape or closing the box returns null, as does a name that is blank
                // after trimming, so callers treat null as "do nothing".
                if (ask.ShowDialog(this) != DialogResult.OK) return null;
                string typed = box.Text.Trim();
                return typed.Length == 0 ? null : typed;
            }
        }

        private void NewList()
        {
            string name = AskName("New Symbol List", "");
            if (name == null) return;
            int id = _lists.CreateList(name);
            FillList();
            // FillList cannot keep the new list selected, since it was not in the box before, so
            // it is found by the id CreateList returned and then opened for filling at once.
            _listBox.SelectedItem = _listBox.Items.Cast<SymbolListsCacheManager.SymbolListInfo>().FirstOrDefault(l => l.Id == id);
            EditSymbols();
        }

        private void RenameList()
        {
            var list = Selected;
            if (list == null) return;
            string name = AskName("Rename Symbol List", list.Name);
            // The comparison is case-sensitive, so changing only the case of a name still renames
            // the list.
            if (name == null || name == list.Name) return;
            _lists.RenameList(list.Id, name);
            FillList();
        }

        private void EditSymbols()
        {
            var list = Selected;
            if (list == null) return;
            using (EditSymbolListDialog dialog = new EditSymbolListDialog(_lists.GetSymbols(list.Id), false))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Each line is trimmed and upper-cased and blank lines are dropped; the set
                // removes repeats, so " aapl", "AAPL" and "" give just {"AAPL"}, which then
                // replaces the list's whole content.
                var symbols = new HashSet<string>(dialog.Lines
                    .Select(line => line.Trim().ToUpperInvariant())
                    .Where(symbol => symbol.Length > 0));
                _lists.SetAllSymbols(list.Id, symbols);
            }
        }

        private void DeleteList()
        {
            var list = Selected;
            if (list == null) return;
            if (MessageBox.Show(this, "Delete the symbol list \"" + list.Name + "\"?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            _lists.DeleteList(list.Id);
            FillList();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Minimizing is reported the same way as a close, so listeners see one event for the
            // window leaving the screen.
            if (WindowState == FormWindowState.Minimized)
                CloseMinimized?.Invoke();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The one window of the program is kept: a user close only hides it.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // Cancelling keeps the form and its event subscription alive, so it can be shown
                // again later.
                e.Cancel = true;
                Hide();
                CloseMinimized?.Invoke();
                return;
            }
            // Only a close that really ends the form, such as an application exit, unhooks the
            // handler, so the manager no longer calls into a disposed window.
            if (_lists != null)
                _lists.SymbolListsReadyUpdate -= OnListsChanged;
            base.OnFormClosing(e);
        }
    }
}
