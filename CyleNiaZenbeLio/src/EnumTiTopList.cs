using System;
using System.Collections.Generic;
using CyleNia.MiscSupport;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// This is a delegate to handle row data that comes down from the server.
    /// </summary>
    /// <param name="rows">the row data</param>
    /// <param name="sender">the window delivering the data</param>
    public delegate void TopListData(List<RowData> rows, DateTime? start, DateTime? end, TopList sender);
    /// <summary>
    /// A simple event to tell the listener that the state of this config has changed.  Probably they should call DisplayState to see what the new state is.
    /// </summary>
    /// <param name="sender">the object that just changed state</param>
    public delegate void TopListStatus(TopList sender);
}
