using System;
using System.IO;
using System.Linq;
using System.Reflection;
using CyleNia.Logging;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The start's layout steps, through LayoutManager.
    /// </summary>
    public static partial class Program
    {
        /// <summary>
        /// Sets the layout folder, then calls the static RegisterLayout() of every window type
        /// in the program, so a layout file can open any of them. A type whose rule cannot be
        /// registered here (under Mono, one that needs WPF) is logged and left out.
        /// </summary>
        private const string FIRST_TO_REGISTER = "CyleNia.TIProGUI.EnhancedSingleStockWindow.EnhancedSingleStockDockWindow";

        static partial void RegisterLayouts()
        {
            LayoutManager.Instance().Directory = GuiEnvironment.DataDirectory;
            MainDockForm.ConnectionMaster = _connection;
            // EnhancedSingleStockWindow and EnhancedSingleStockDockWindow both register
            // SINGLE_STOCK_WINDOW, and a second rule for a type throws. The dock window, the one
            // the program opens and saves, goes first so its SINGLE_STOCK_DOCK_WINDOW rule is
            // registered too; the older window is then left out, logged.
            foreach (Type type in ProgramTypes().OrderBy(t => t.FullName == FIRST_TO_REGISTER ? 0 : 1))
            {
                MethodInfo register;
                try
                {
                    register = type.GetMethod("RegisterLayout", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (null == register)
                        continue;
                    register.Invoke(null, null);
                }
                catch (Exception e)
                {
                    TILogger.Warning("No layout rule for " + type.FullName + ": " + (e.InnerException ?? e).Message, "Program.RegisterLayouts");
                }
            }
        }

        private static Type[] ProgramTypes()
        {
            try
            {
                return typeof(Program).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => null != t).ToArray();
            }
        }

        /// <summary>
        /// Restores the saved layout, closing nothing. The main window's MAIN_FORM entry comes
        /// first and moves the main window back to where it was.
        /// </summary>
        static partial void RestoreLayout(string fileName)
        {
            if (!File.Exists(fileName))
                return;
            try
            {
                LayoutManager.Instance().Restore(fileName, false);
            }
            catch (Exception e)
            {
                TILogger.Error("The layout " + fileName + " could not be restored", e, "Program.RestoreLayout");
            }
        }

        static partial void SaveLayout(string fileName)
        {
            try
            {
                LayoutManager.Instance().SaveAll(fileName);
            }
            catch (Exception e)
            {
                TILogger.Error("The layout " + fileName + " could not be saved", e, "Program.SaveLayout");
            }
        }
    }
}
