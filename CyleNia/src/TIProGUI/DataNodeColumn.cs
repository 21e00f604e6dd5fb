using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Defines the column (<see cref="DataNodeCell"/>) for a corresponding <see cref="DataNodeViewer"/>.
    /// </summary>
    public class DataNodeColumn : DataGridViewColumn
    {
        private readonly DataNodeViewer _dataNodeViewer;
        public DataNodeColumn(DataNodeViewer dataNodeViewer) {
			_dataNodeViewer = dataNodeViewer;
			DataNodeViewer = dataNodeViewer;
            // Every cell cloned from this template paints with the same viewer.
            CellTemplate = new DataNodeCell(dataNodeViewer);
        }

        public override object Clone() {
            // base.Clone copies the standard column state. The viewer and template are copied to
            // the clone as well, so the grid's copy keeps the custom cell.
            DataNodeColumn answer = (DataNodeColumn)base.Clone();
            answer.DataNodeViewer = DataNodeViewer;
            answer.CellTemplate = CellTemplate;
            return answer;
        }

        public DataNodeViewer DataNodeViewer { get; private set; }

        /// <summary>
        /// Shouldn't be used.  Needed for deserializing code.
        /// Use the other constructor instead.
        /// </summary>
        public DataNodeColumn() {}
    }
}
