/*
 * Exports a grid to a CSV file the user picks. A save dialog is seeded with the layout manager's
 * directory and a culture-specific filter. The header row uses each column's long description,
 * with the internal code in brackets unless the code starts with D_. Each grid row then becomes a
 * line of quoted cell values. The method returns the file name part of whatever the dialog's
 * FileName holds when it closes, whether or not the user confirmed.
 */
namespace CyleNia.TIProGUI
{
    using CyleNia.MiscSupport;
    using CyleNia.ZenbeLio;
    using CyleNia.XML;
    using System;
    using System.IO;
    using System.Text;
    using System.Windows.Forms;

    public class GridContentSaver
    {
        public string saveGridContents(DataGridView dataGridView1, string proposedFileName)
        {
            LayoutManager layoutManager = LayoutManager.Instance();

            SaveFileDialog saveFileDialog = new SaveFileDialog();

            if (layoutManager.Directory != null)
            {
                saveFileDialog.InitialDirectory = layoutManager.Directory;
            }

            saveFileDialog.Filter = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "DATA_GRID"), "PHRASES"), "CSV_FILTER"), "TEXT", "***");
            saveFileDialog.DefaultExt = "csv";
            saveFileDialog.FileName = FileNameMethod.QuoteFileName(proposedFileName);
            string savedFileName = "";

            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                StringBuilder sb = new StringBuilder();

                bool first = true;
                foreach (DataGridViewColumn column in dataGridView1.Columns)
                {
                    // The cast requires every grid column to be a Column; any other column type
                    // throws here.
                    ColumnInfo columnInfo = ((Column)column).ColumnInfo;
                    if (!first)
                    {
                        sb.Append(",");
                    }
                    first = false;
                    string columnText = columnInfo.LongDescription();
                    if (!(columnInfo).InternalCode.StartsWith("D_"))
                    {
                        columnText = columnText + " [" + columnInfo.InternalCode + "]";
                    }
                    sb.Append(String.Format("\"{0}\"", columnText));
                }
                // Append the carriage return and line feed
                sb.AppendLine();

                foreach (DataGridViewRow row in dataGridView1.Rows)
                {
                    first = true;
                    object o = row.DataBoundItem;
                    RowData ro = (RowData)o;

                    foreach (DataGridViewCell col in row.Cells)
                    {
                        if (!first)
                        {
                            sb.Append(",");
                        }
                        first = false;
                        // Cells follow Cells order, which matches the header's Columns order, and
                        // each uses the text the grid displays, wrapped in double quotes as it
                        // stands.
                        sb.Append(String.Format("\"{0}\"", col.FormattedValue.ToString()));
                    }
                    // Append the carriage return and line feed
                    sb.AppendLine();
                }
                // A failed write is swallowed, and the file name is still returned.
                try
                {
                    using (StreamWriter outfile = new StreamWriter(saveFileDialog.FileName))
                    {
                        outfile.Write(sb.ToString());
                    }
                }
                catch
                {
                }
            }
            savedFileName = Path.GetFileName(saveFileDialog.FileName);
            saveFileDialog.Dispose();
            return savedFileName;
        }
    }

}
