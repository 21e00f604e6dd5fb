using System;
using CyleNia.ZenbeLio.Configuration;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Called after the user finished configuring a strategy.
    /// </summary>
    public static partial class GuiEnvironment
    {
        public static Action<PrepairedStrategy> AfterConfiguringCode;
    }
}
