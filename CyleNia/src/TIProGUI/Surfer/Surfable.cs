using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI.Surfer
{
    /// <summary>
    /// When super timer ticks, and if Surf flag is currently on, SurfManager uses this interface to interact with the 
    /// surfer in the GUI. 
    /// </summary>
    public interface Surfable
    {
        /// <summary>
        /// This is the main logic of something, the 'Surf' one entry in a scanner
        /// Implementers should return a list of the symbols that need to be updated
        /// </summary>
        List<RowData> Surf(int total);
        /// <summary>
        /// Implementations should select an item in table of values, coloring.  
        /// </summary>
        void SelectItem(RowData rowData);
        /// <summary>
        /// Called after each round of Surfing has finished its necessary operations
        /// </summary>
        void PostSurfingLogic();
        /// <summary>
        /// Registered callbacks receive the surfable whose data was refreshed, so one handler can
        /// serve several scanners.
        /// </summary>
        void AddDataRefreshedCallback(Action<Surfable> callback);
        /// <summary>
        /// Callbacks receive both the surfable and the new row, so handlers need not search the
        /// grid for it.
        /// </summary>
        void AddNewEventCallback(Action<Surfable, RowData> callback);
        /// <summary>
        /// Implementers should return whether they are currently available or not to be surfed
        /// </summary>
        SurfStatus SurfStatus();
        /// <summary>
        /// The title of the window containing this GUI element with a datagridview that Surfer will target and look through
        /// </summary>
        String WindowTitle();
        /// <summary>
        /// The datagridview of the scanner or whatever that this Surfer is responsible for mucking around with
        /// </summary>
        DataGridView GetDataGridView();
        /// <summary>
        /// The parent element of the gui that this Surfer is tied to
        /// </summary>
        Control GetOwner();
    }
}
