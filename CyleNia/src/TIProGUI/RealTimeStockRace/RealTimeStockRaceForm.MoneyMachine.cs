using System;
using System.Linq;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.RealTimeStockRace
{
    /// <summary>
    /// The classic race as the Money Machine sees it, the same surface the next-gen race offers:
    /// it follows the program's theme and fetches any extra column the Money Machine asks for.
    /// </summary>
    public partial class RealTimeStockRaceForm : IMoneyMachineRace
    {
        public string ThemeName
        {
            get { return null; }
        }

        public System.Drawing.Color? AccentColor
        {
            get { return null; }
        }

        public bool Replaying
        {
            get { return _historicalReplayMode; }
        }

        Func<string, bool> IMoneyMachineRace.CheckRacePositionFunction
        {
            get { return CheckRacePositionFunction; }
            set { CheckRacePositionFunction = value; }
        }

        public void AlsoFetch(string column)
        {
            if (_additionalComplimentColumns.FirstOrDefault(x => x.InternalCode == column) == null)
                _additionalComplimentColumns.Add(new ColumnInfo { InternalCode = column });
        }
    }
}
