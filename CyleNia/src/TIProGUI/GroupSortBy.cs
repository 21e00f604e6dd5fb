/*
 * Holds the grouping rule, sort direction and sort column chosen for a window's grouped items. It
 * saves and loads the first two under a GROUP_SORT_BY XML node, and opens GroupSortByForm to edit
 * them. The form reads and writes the public fields directly, and CopyFrom lets it snapshot the
 * values and restore them on Cancel. LoadColumnData must be called before ShowDialog, or the form
 * has no columns to offer.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CyleNia.ZenbeLio;
using System.Xml;
using CyleNia.XML;
using CyleNia;

namespace CyleNia.TIProGUI
{
    public class GroupSortBy : IGroupSortByForOwner
    {
        /// <summary>
        /// May be null; the form creates a snapshot copy with no owner.
        /// </summary>
        public readonly Form _owner; //ScanWindow
        public GroupType _savedKeepingSymbolEnum;
        public SortType _savedSortDirectionEnum;
        public ColumnInfo _savedSortColumnInfo;
        public List<ColumnInfo> _totalColumns;

        public GroupSortBy(Form owner)
        {
            _owner = owner;
            _savedKeepingSymbolEnum = GroupType.KeepNewest;
            _savedSortDirectionEnum = SortType.Ascending;
            // No column is chosen until the form or CopyFrom sets one.
            _savedSortColumnInfo = null;
        }

        public GroupType SavedKeepingSymbolEnum
        {
            get { return _savedKeepingSymbolEnum; }
            set { _savedKeepingSymbolEnum = value; }
        }
        public SortType SavedSortDirectionEnum
        {
            get { return _savedSortDirectionEnum; }
            set { _savedSortDirectionEnum = value; }
        }
        public ColumnInfo SavedSortColumnInfo
        {
            get { return _savedSortColumnInfo; }
            set { _savedSortColumnInfo = value; }
        }

        private void ShowWindowNow()
        {
            if (_owner != null)
            {
                BringToFront(_owner);
                if (_owner.WindowState == FormWindowState.Minimized)
                {
                    _owner.WindowState = FormWindowState.Normal;
                    _owner.Visible = true;
                }
            }
        }

        private void BringToFront(Form f)
        {
            IntPtr windowHandle = f.Handle;
            // Takes the foreground only when the application is already the active one.
            if (GuiEnvironment.ApplicationIsActivated())
            {
                GuiEnvironment.SetForegroundWindow(windowHandle);
            }
        }        

        public void CopyFrom(GroupSortBy source)
        {
            _savedKeepingSymbolEnum = source.SavedKeepingSymbolEnum;
            _savedSortDirectionEnum = source.SavedSortDirectionEnum;
            // Copies the reference, so the column object is shared with the source rather than
            // cloned.
            _savedSortColumnInfo = source.SavedSortColumnInfo;
        }
        public void Load(XmlNode source)
        {
            XmlNode settings = XmlHelper.Node(source, "GROUP_SORT_BY");
            // Missing attributes fall back to the current values; a name that is not a member of
            // the enum makes Enum.Parse throw.
            _savedKeepingSymbolEnum = (GroupType)Enum.Parse(typeof(GroupType), XmlHelper.Property(settings, "GROUPTYPE", _savedKeepingSymbolEnum.ToString()));
            _savedSortDirectionEnum = (SortType)Enum.Parse(typeof(SortType), XmlHelper.Property(settings, "SORTTYPE", _savedSortDirectionEnum.ToString()));            
            // The column is not read back from XML, so the form picks the first column the next
            // time it is shown.
            _savedSortColumnInfo = null;
        }

        public void LoadColumnData(List<ColumnInfo> columnList)
        {
            _totalColumns = columnList;
        }

        public void Save(XmlNode destination)
        {
            XmlNode settings = XmlHelper.NewNode(destination, "GROUP_SORT_BY");
            XmlHelper.SetProperty(settings, "GROUPTYPE", _savedKeepingSymbolEnum.ToString());
            XmlHelper.SetProperty(settings, "SORTTYPE", _savedSortDirectionEnum.ToString());
            // SORTBY is written only when a column has been chosen.
            if (_savedSortColumnInfo != null)
                XmlHelper.SetProperty(settings, "SORTBY", _savedSortColumnInfo.InternalCode);
        }

        public DialogResult ShowDialog()
        {
            // The form is disposed on return; its edits have already been written into this
            // object.
            using (GroupSortByForm form = new GroupSortByForm(this, _totalColumns))
            {
                return form.ShowDialog();
            }
        }
    }
}
